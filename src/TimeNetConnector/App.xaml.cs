/*
 * Copies both API base URLs from the application settings into ApiUrls before base.OnStartup
 * raises the Startup event.
 */
using System.Windows;
using Time.NETConnector.Api;
using TimeNetConnector.Properties;

namespace TimeNetConnector
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ApiUrls.BaseUrl = Settings.Default.BASE_URL;
            ApiUrls.BaseUrlDev = Settings.Default.BASE_URL_DEV;
            base.OnStartup(e);
        }
    }
}
