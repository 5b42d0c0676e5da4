/*
 * Contract for passing a single text message to a notification receiver.
 */
namespace TimeNetConnector.Util
{
    public interface INotificationHandler
    {
        void Notify(string message);
    }
}
