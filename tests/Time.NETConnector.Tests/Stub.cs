using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Time.NETConnector.Api;
using Time.NETConnector.Api.Rest;
using Time.NETConnector.Api.Rest.RestCommands;
using TimingServer;
using Xunit;

namespace Time.NETConnector.Tests
{
    // The stub timing server on a free loopback port, with its own copy of the data; the library's base urls point at it.
    public class Stub : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; private set; }
        public Mt1RestApiController Api { get; private set; }

        static Stub()
        {
            // the GAZ board loops and the blocking waits of the tests hold pool threads: the websocket events must not wait for new ones
            ThreadPool.SetMinThreads(32, 32);
        }

        public Stub()
        {
            _app = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "data.json") });
            // Started before the address is read: with port 0 the real port is known only once the
            // server listens.
            _app.StartAsync().Wait();
            // a host name: WebSocket4Net's connect to an IP literal never opens when the connect completes at once (often on loopback)
            Url = StubServer.Address(_app).Replace("127.0.0.1", "localhost");
            // These static urls are shared by every test, which is why the collection runs without
            // parallelism.
            ApiUrls.BaseUrl = Url;
            ApiUrls.BaseUrlDev = Url;
            Api = new Mt1RestApiController(Url);
        }

        public Stub LogIn()
        {
            new LoginCommand("anna@example.com", "start123").Execute(Api);
            return this;
        }

        // a request on one of the stub's own /stub/ paths
        public void Send(HttpMethod method, string path, string json = null)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(method, Url + path);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                // Blocks for the reply; a non-success status throws, so a failed stub setup fails
                // the test.
                client.SendAsync(request).Result.EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }
    }

    // collects what an event hands on, to be taken with a deadline
    public class Received<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Add(T item)
        {
            _items.Add(item);
        }

        public T Next(Func<T, bool> match = null, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            T item;
            // The clamp turns a passed deadline into one non-blocking try, since TryTake rejects
            // negative timeouts other than -1, which waits forever.
            while (_items.TryTake(out item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Items that do not match are taken and dropped; the deadline covers the whole
                // search, not each item.
                if (match == null || match(item))
                {
                    return item;
                }
            }
            throw new TimeoutException("nothing received for " + typeof(T).Name);
        }
    }

    [CollectionDefinition("stub server", DisableParallelization = true)]
    public class StubServerCollection
    {
    }
}
