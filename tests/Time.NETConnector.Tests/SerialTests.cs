using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Time.NETConnector.Communication;
using Time.NETConnector.Dto;
using Time.NETConnector.Dto.Ranking;
using Time.NETConnector.Logic.GAZ;
using Xunit;

namespace Time.NETConnector.Tests
{
    // A linked pair of pseudo-terminals made by socat: the code under test opens Port, the test reads Other.
    public class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
        private readonly SerialPort _reader;

        public string Port { get { return Path.Combine(_folder, "port"); } }

        public PtyPair()
        {
            Directory.CreateDirectory(_folder);
            string other = Path.Combine(_folder, "other");
            // raw with echo=0 passes bytes unchanged and sends nothing back to the writer. The
            // link= paths are symlinks that socat creates once it is running.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={other}");
            Stopwatch watch = Stopwatch.StartNew();
            // socat creates the links asynchronously. After 5 s the wait gives up and opening the
            // reader fails instead.
            while (!(File.Exists(Port) && File.Exists(other)) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            // The short read timeout makes ReadTo return often enough to check the deadline in
            // ReadLine.
            _reader = new SerialPort(other) { ReadTimeout = 200 };
            _reader.Open();
        }

        // the next line (up to a carriage return) that matches, within the deadline
        public string ReadLine(Func<string, bool> match, int timeoutMs = 4000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // ReadTo drops the carriage return. Lines that do not match, such as earlier
                    // board refreshes, are skipped.
                    string line = _reader.ReadTo("\r");
                    if (match(line))
                    {
                        return line;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            throw new TimeoutException("no matching line");
        }

        public void Dispose()
        {
            _reader.Close();
            // Waiting for socat to exit comes before deleting the folder holding its links.
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    public class SerialTests
    {
        /// <summary>
        /// An empty board line: 22 spaces without an address, with the carriage return stripped by
        /// ReadLine.
        /// </summary>
        private static readonly string _BLANK = new string(' ', 22);

        [Fact]
        public void SerialCommunicatorSendsWrittenLinesInOrderUntilStopped()
        {
            using (PtyPair pty = new PtyPair())
            {
                SerialCommunicator communicator = new SerialCommunicator(pty.Port);
                // a line written before the loop starts is sent too
                communicator.Write("first\r");
                Task loop = Task.Run(() => communicator.Start());
                communicator.Write("second\r");
                Assert.Equal("first", pty.ReadLine(l => true));
                Assert.Equal("second", pty.ReadLine(l => true));

                communicator.Stop();
                // Stop must end the loop within 2 s and close the port.
                Assert.True(loop.Wait(2000));
                Assert.False(communicator.IsOpen());
            }
        }

        [Fact]
        public void SerialCommunicatorStoppedBeforeItsLoopStartsOrFailingToWriteEndsNotRunning()
        {
            using (PtyPair pty = new PtyPair())
            {
                SerialCommunicator stopped = new SerialCommunicator(pty.Port);
                // Stop before Start makes Start return at once instead of running.
                stopped.Stop();
                Assert.True(Task.Run(() => stopped.Start()).Wait(2000));
                Assert.False(stopped.IsRunning());
            }

            // No using here, because the pair is disposed mid-test to pull the port away. The next
            // write then fails and must end the loop.
            PtyPair gone = new PtyPair();
            SerialCommunicator communicator = new SerialCommunicator(gone.Port);
            Task loop = Task.Run(() => communicator.Start());
            gone.Dispose();
            communicator.Write("lost\r");
            Assert.True(loop.Wait(2000));
            Assert.False(communicator.IsRunning());
        }

        [Fact]
        public void OpeningAMissingPortRaisesTheIOExceptionTheProgramCatches()
        {
            // Windows raises the IOException itself, Linux wraps it in an UnauthorizedAccessException: the program catches both
            Exception e = Record.Exception(() => new SerialCommunicator("/tmp/no-such-port-" + Guid.NewGuid()));
            Assert.IsType<IOException>(e is UnauthorizedAccessException ? e.InnerException : e);
        }

        [Fact]
        public void GazBoardShowsRunningTimeThenFinishWithRankAndClearsAfterStandingTime()
        {
            using (PtyPair pty = new PtyPair())
            {
                // One board line, sending at 2400 baud.
                GazBoardManager board = Board(pty, 1);
                board.AddTrigger(Trigger(7, "C0", Now()));
                // one line on the board: the running time to a tenth of a second
                pty.ReadLine(l => Regex.IsMatch(l, @"^007\. +0:0\d\.\d  "));

                board.HandleHeatRanking(new Dictionary<int, RankingDto.RankingEntryDto>
                {
                    { 7, new RankingDto.RankingEntryDto { Rank = 2, RunTime = 654321000 } }
                });
                string finish = pty.ReadLine(l => l.StartsWith("007C"));
                // The clear must come after the standing time, 0.8 to 3 s after the finish line
                // arrives.
                Stopwatch standing = Stopwatch.StartNew();
                Assert.Equal("007C        1:05.43 02", finish);
                pty.ReadLine(l => l == _BLANK);
                Assert.InRange(standing.ElapsedMilliseconds, 800, 3000);
                board.Stop();
            }
        }

        [Fact]
        public void GazBoardShowsASplitForItsStandingTime()
        {
            using (PtyPair pty = new PtyPair())
            {
                GazBoardManager board = Board(pty, 1);
                long now = Now();
                // Starting 42500000 ticks (4.25 s) earlier makes the split read 0:04.25.
                board.AddTrigger(Trigger(7, "C0", now - 42500000));
                pty.ReadLine(l => l.StartsWith("007."));

                board.AddTrigger(Trigger(7, "C3", now));
                Assert.Equal("007A        0:04.25   ", pty.ReadLine(l => l.StartsWith("007A")));
                Stopwatch standing = Stopwatch.StartNew();
                // Once the standing time is over, the line goes back to the running time.
                pty.ReadLine(l => l.StartsWith("007."));
                Assert.InRange(standing.ElapsedMilliseconds, 800, 3000);
                board.Stop();
            }
        }

        [Fact]
        public void GazBoardClearsALineOnAClearTrigger()
        {
            using (PtyPair pty = new PtyPair())
            {
                GazBoardManager board = Board(pty, 1);
                board.AddTrigger(Trigger(7, "C0", Now()));
                pty.ReadLine(l => l.StartsWith("007."));
                TriggerDto clear = Trigger(7, "C0", Now());
                clear.Type = TriggerTypeMethods.GetStringRepresentation(TriggerType.CLEAR);
                board.AddTrigger(clear);
                pty.ReadLine(l => l == _BLANK);
                board.Stop();
            }
        }

        [Fact]
        public void GazBoardLetsAStartWaitUntilALineIsFreed()
        {
            using (PtyPair pty = new PtyPair())
            {
                GazBoardManager board = Board(pty, 1);
                board.AddTrigger(Trigger(1, "C0", Now()));
                board.AddTrigger(Trigger(2, "C0", Now()));
                // With the single line held by start number 1, start number 2 must not appear;
                // freeing the line with a DNF lets it show.
                Assert.Throws<TimeoutException>(() => pty.ReadLine(l => l.StartsWith("002"), 600));

                board.HandleDNF(1);
                pty.ReadLine(l => l.StartsWith("002."));
                board.Stop();
            }
        }

        private static GazBoardManager Board(PtyPair pty, int lines)
        {
            return new GazBoardManager(lines, 1, 1, 0, new SerialCommunicator(pty.Port, 2400), 2, Rounding.ROUND);
        }

        private static long Now()
        {
            // Trigger timestamps are ticks since the Unix epoch.
            return DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks;
        }

        private static TriggerDto Trigger(int startNumber, string channel, long timestamp)
        {
            return new TriggerDto
            {
                Timestamp = timestamp,
                TimingChannel = channel,
                Type = TriggerTypeMethods.GetStringRepresentation(TriggerType.REGULAR),
                Startnumber = new TriggerStartnumberDto { StartNumber = startNumber }
            };
        }
    }
}
