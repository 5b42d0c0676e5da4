namespace Time.NETConnector.Api
{
    /**
     * The base urls of the timing service: the production system and the test system.
     * The program sets them from its settings; the websockets are opened on the same host.
     */
    public static class ApiUrls
    {
        public static string BaseUrl { get; set; }
        public static string BaseUrlDev { get; set; }

        public static string WebsocketUrl(bool dev, string endpoint)
        {
            string baseUrl = (dev ? BaseUrlDev : BaseUrl).TrimEnd('/');
            if (baseUrl.StartsWith("https://"))
            {
                return "wss://" + baseUrl.Substring("https://".Length) + endpoint;
            }
            if (baseUrl.StartsWith("http://"))
            {
                return "ws://" + baseUrl.Substring("http://".Length) + endpoint;
            }
            return baseUrl + endpoint;
        }
    }
}
