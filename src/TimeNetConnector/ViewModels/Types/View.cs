/*
 * Enumerates nine named views, HOME to SETTINGS; HOME has value zero.
 */
namespace TimeNetConnector.ViewModels
{
    public enum View
    {
        HOME,
        TRIGGER,
        SIMPLE_TRIGGER,
        ASCII_TRIGGER,
        DEVICE,
        COMPETITOR,
        COMPETITOR_IMPORT,
        LOGIN,
        SETTINGS
    }
}
