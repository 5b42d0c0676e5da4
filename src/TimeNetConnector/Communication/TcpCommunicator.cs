/*
 * Runs a TCP listener that accepts clients until it is cancelled, and broadcasts ASCII text or
 * serialized trigger DTOs to every client still connected. Start blocks its calling thread in the
 * accept loop, while Stop and SendToAllClients act on the shared client list, which is guarded by
 * locking on the list itself. Stop needs Start to have run first, since the cancellation source is
 * created there. When the loop ends, through cancellation or a socket or IO error, every listed
 * client is closed and the listener is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Dto;
using Time.NETConnector.Protocol;

namespace TimeNetConnector.Communication
{
    public class TcpCommunicator : ICommunicator
    {
        /// <summary>
        /// These defaults bind to loopback only, so clients must be on the same machine unless
        /// another address is passed.
        /// </summary>
        private const string _LOCALHOST = "127.0.0.1";
        private const int _DEFAULT_PORT = 4448;

        /// <summary>
        /// Replaced on each Start call, so Stop cancels whichever source the latest Start created.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly IList<TcpClient> _connectedClients;
        private readonly String _server;
        private readonly int _port;

        public TcpCommunicator(string server = _LOCALHOST, int port = _DEFAULT_PORT)
        {
            _server = server;
            _port = port;

            _connectedClients = new List<TcpClient>();
        }

        public void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            var ct = _cancellationTokenSource.Token;
            TcpListener server = null;

            try
            {
                server = new TcpListener(IPAddress.Parse(_server), _port);
                server.Start();

                // Each pass blocks in InitClientConnection until a client connects; cancellation
                // surfaces as OperationCanceledException from the wait and is caught below.
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client = InitClientConnection(server, ct);
                    lock (_connectedClients)
                    {
                        _connectedClients.Add(client);
                    }
                }
            }
            catch (IOException e)
            {
                Logging.Error("The TCP-Socket did not close properly. " + e.Message);
            }
            catch (OperationCanceledException e)
            {
                Logging.Info("Tcp server stopped listening for clients. " + e.Message);
            }
            catch (SocketException e)
            {
                Logging.Error(string.Format("Can't create socket. Port ({0}) already in use: {1}", _port, e.Message));
            }
            finally
            {
                lock (_connectedClients)
                {
                    foreach (var client in _connectedClients)
                    {
                        client.Close();
                    }
                }
                server.Stop();
                Logging.Info("Tcp server stopped.");
            }
        }

        private TcpClient InitClientConnection(TcpListener server, CancellationToken token)
        {
            var connectClientTask = server.AcceptTcpClientAsync();
            // Cancelling the token ends this wait with OperationCanceledException, not the pending
            // accept task itself.
            connectClientTask.Wait(token);

            return connectClientTask.Result;
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            Logging.Info("Tcp server cancellation called.");
        }

        public void SendToAllClients(string message)
        {
            List<TcpClient> clients;
            // The lock covers only pruning and the snapshot, so the writes below run outside it
            // and Start can keep adding clients meanwhile.
            lock (_connectedClients)
            {
                RemoveUnconnectedClients();
                // The copy into a new list keeps the loop below from seeing concurrent additions.
                clients = _connectedClients.Where(c => IsConnected(c)).ToList();
            }

            Exception failure = null;
            foreach (var client in clients)
            {
                try
                {
                    // The writer is not disposed because disposing it would close the client's
                    // network stream needed for later messages.
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII);
                    writer.Write(message);
                    writer.Flush();
                }
                catch (Exception e)
                {
                    Logging.Error("Error during writing data via tcp. " + e.Message);
                    failure = e;
                }
            }
            // the other clients still get the message; the failure is handed on after them
            if (failure != null)
            {
                // Only the last failure is rethrown; earlier ones are only logged.
                throw failure;
            }
        }

        private void RemoveUnconnectedClients()
        {
            // Iterates backwards so RemoveAt doesn't shift entries still to be visited: with three
            // clients and index 1 dead, removing it leaves index 0 next, unmoved.
            for (var i = _connectedClients.Count - 1; i >= 0; i--)
            {
                var client = _connectedClients[i];
                if (!client.Connected || !IsConnected(client))
                {
                    _connectedClients.RemoveAt(i);
                }
            }
        }

        private bool IsConnected(TcpClient client)
        {
            // Searches the system-wide active TCP connection table for an entry whose local and
            // remote endpoints both match this client's socket.
            var activeTcpConnections = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .Where(x => x.LocalEndPoint.Equals(client.Client.LocalEndPoint) && x.RemoteEndPoint.Equals(client.Client.RemoteEndPoint))
                .ToArray();

            return activeTcpConnections != null && activeTcpConnections.Length > 0 //TCP connection is marked as connected if socket state is Established
                && activeTcpConnections.First().State == TcpState.Established;
        }

        public void SendToAllClients(TriggerDto dto)
        {
            // Converts the trigger to its ASCII text form and reuses the string broadcast, so
            // pruning and error handling stay the same.
            SendToAllClients(DaldemexAsciiSerializer.Instance.Serialize(dto, false, false));
        }
    }
}
