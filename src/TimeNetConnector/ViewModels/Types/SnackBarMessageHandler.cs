/*
 * Delegate type for handlers that receive one snack bar text message.
 */
namespace TimeNetConnector.ViewModels
{
    public delegate void SnackBarMessageHandler(string message);
}
