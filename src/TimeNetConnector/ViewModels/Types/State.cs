/*
 * Four named states; values follow declaration order, SCHEDULED being zero.
 */
namespace TimeNetConnector.ViewModels
{
    public enum State
    {
        SCHEDULED,
        FINISHED,
        ACTIVE,
        LIVE
    }
}
