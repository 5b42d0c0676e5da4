/*
 * Delegate type for handlers told of a view switch through its arguments.
 */
using TimeNetConnector.ViewModels.Args;

namespace TimeNetConnector.ViewModels
{
    public delegate void ViewSwitchHandler(ViewSwitchArgs args);
}
