/*
 * Immutable payload of a view-switch request: the view being left, the view to show, and an
 * optional id and data object for the destination.
 */
namespace TimeNetConnector.ViewModels.Args
{
    public class ViewSwitchArgs
    {
        public View Current { get; private set; }
        public View Destination { get; private set; }
        public string Id { get; private set; }
        public object Data { get; private set; }

        public ViewSwitchArgs(View current, View destination, string id, object data)
        {
            Current = current;
            Destination = destination;
            Id = id;
            Data = data;
        }
    }
}
