/*
 * Sends strings to a serial port, either queued and written by a loop running in Start or written
 * directly by WriteBlocking. The constructor opens the port and empties both buffers. Start then
 * blocks its calling thread, taking queued strings and writing them until Stop cancels the shared
 * token. _writeLock keeps the loop, WriteBlocking and Close from using the port at the same time.
 */
using System.IO.Ports;
using System.Threading;
using System.Collections.Concurrent;
using Daldemex.TimingUC.Utils;

namespace Time.NETConnector.Communication
{
    public class SerialCommunicator
    {
        /// <summary>
        /// Port writes that cannot finish within 10 seconds throw TimeoutException.
        /// </summary>
        private static readonly int _WRITE_TIMEOUT_MS = 10000;

        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Queue filled by Write and drained only while Start is looping.
        /// </summary>
        BlockingCollection<string> _data;
        SerialPort _port;
        readonly object _writeLock = new object();
        bool _isRunning;

        public SerialCommunicator(string port, int baud = 9600, Parity parity = Parity.None,
                            int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                _data = new BlockingCollection<string>();
                _port = new SerialPort(port, baud, parity, dataBits, stopBits);
                _port.WriteTimeout = _WRITE_TIMEOUT_MS;

                _port.Open();
                _port.DiscardOutBuffer();
                _port.DiscardInBuffer();
            }
            catch (System.IO.IOException e)
            {
                Logging.Error($"Could not connect to COM-Port: {port}, {baud}, {parity}, {dataBits}, {stopBits}. {e.Message}");
                throw e;
            }
            catch (System.UnauthorizedAccessException e)
            {
                Logging.Error($"Could not connect to COM-Port: {port}, {baud}, {parity}, {dataBits}, {stopBits}. {e.Message}");
                throw e;
            }
        }

        public void Start()
        {
            CancellationToken cancellationToken = _cancellationTokenSource.Token;

            _isRunning = true;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until an item arrives. A cancellation while it waits throws
                    // OperationCanceledException, so Stop usually ends the loop through the catch
                    // branch below, which also closes the port.
                    string d = _data.Take(cancellationToken);
                    if (d != null)
                    {
                        lock (_writeLock)
                        {
                            _port.Write(d);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Logging.Error(e.Message);
                    _port.DiscardInBuffer();
                    _port.Close();
                    _isRunning = false;
                    return;
                }
            }

            // Reached when cancellation is seen at the loop check. A Start after Stop lands here
            // at once, because the token source stays cancelled.
            if (_port.IsOpen)
            {
                _port.DiscardInBuffer();
                _port.Close();
            }
            _isRunning = false;
        }

        public void Write(string str)
        {
            _data.Add(str);
        }

        public void WriteBlocking(string str)
        {
            try
            {
                lock (_writeLock)
                {
                    if (_port.IsOpen)
                    {
                        // Discards output still in the transmit buffer before writing; nothing is
                        // sent when the port is closed.
                        _port.DiscardOutBuffer();
                        _port.Write(str);
                    }
                }
            }
            catch (System.TimeoutException e)
            {
                // Only timeouts are caught and logged; other exceptions reach the caller.
                Logging.Error("Blocking serial write timed out: " + e.Message);
            }
        }

        public string GetActivePort()
        {
            return _port.PortName;
        }

        public static string[] GetPorts()
        {
            return SerialPort.GetPortNames();
        }

        public bool IsOpen()
        {
            return _port.IsOpen;
        }


        public bool IsRunning()
        {
            return _isRunning;
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            Logging.Info("Serial connection cancellation called.");
            // Marks the loop stopped at once, before Start has left its loop.
            _isRunning = false;
        }

        public void Close()
        {
            lock (_writeLock)
            {
                _port.Close();
            }
        }
    }
}
