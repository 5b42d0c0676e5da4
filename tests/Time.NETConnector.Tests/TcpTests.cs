using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Time.NETConnector.Dto;
using TimeNetConnector.Communication;
using Xunit;

namespace Time.NETConnector.Tests
{
    // the communicator reads the system's connection table, so no other test opens or closes connections meanwhile
    [Collection("stub server")]
    public class TcpTests
    {
        [Fact]
        public void ClientsGetTheDaldemexLineOfATriggerAndAGoneClientIsDropped()
        {
            // Port 0 yields a free port; the probe is released so the communicator can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // the communicator's accepts complete on the thread pool, which the other tests can hold up on a small machine
            ThreadPool.GetMinThreads(out int workers, out int completions);
            ThreadPool.SetMinThreads(System.Math.Max(workers, 16), completions);
            TcpCommunicator server = new TcpCommunicator("127.0.0.1", port);
            // Start runs until Stop, so it gets its own thread.
            Thread thread = new Thread(server.Start);
            thread.Start();
            Thread.Sleep(200);
            TcpClient gone = new TcpClient("127.0.0.1", port);
            TcpClient client = new TcpClient("127.0.0.1", port);
            Thread.Sleep(300);
            // Closed before the send, so the send meets a dead connection that has to be dropped.
            gone.Close();
            Thread.Sleep(200);

            TriggerDto trigger = new TriggerDto { Timestamp = 123456789, TimingChannel = "C0", Startnumber = new TriggerStartnumberDto { StartNumber = 9 } };
            server.SendToAllClients(trigger);

            // Timestamp 123456789 in 100 ns units is 12.3456789 s, cut, not rounded, to 12.3456;
            // the start number is right-aligned in five places.
            string expected = "    9 C0  00:00:12.3456    \r";
            byte[] buffer = new byte[expected.Length];
            client.ReceiveTimeout = 3000;
            int read = 0;
            while (read < buffer.Length)
            {
                read += client.Client.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
            }
            Assert.Equal(expected, Encoding.ASCII.GetString(buffer));

            // stopping while it waits for the next client closes the connected ones
            server.Stop();
            Assert.True(thread.Join(3000));
            // Zero bytes means the server closed the connection.
            Assert.Equal(0, client.Client.Receive(buffer));
            client.Close();
        }
    }
}
