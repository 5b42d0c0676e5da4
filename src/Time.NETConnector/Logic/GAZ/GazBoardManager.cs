/*
 * Drives a serial scoreboard of numbered lines from timing triggers. The public handlers change a
 * shared list of active lines and a FIFO queue of waiting lines under _linesLock. A background
 * loop, started in the constructor and stopped by Stop, polls about every 5 ms. On each pass it
 * re-addresses active lines by list position, refreshes running times and applies at most one
 * finish, total or split change through the serial communicator. A C0 start creates a line that is
 * shown when fewer than scoreboardCount lines are active and queued otherwise. A finish or total
 * stands for the drag time, then the line leaves and a queued line takes its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Time.NETConnector.Communication;
using Time.NETConnector.Dto;
using Time.NETConnector.Dto.Ranking;

namespace Time.NETConnector.Logic.GAZ
{
    public class GazBoardManager
    {
        /// <summary>
        /// Only sets the initial capacity of _activeLines; the number of lines actually shown is
        /// limited by _scoreboardCount.
        /// </summary>
        private const int _MAX_ACTIVE_LINES = 10;
        /// <summary>
        /// Guards _activeLines and _outstandingLines between the background loop and the public
        /// trigger handlers.
        /// </summary>
        private readonly object _linesLock = new object();
        private readonly int _finishDragTime_s;
        private readonly int _intermediateDragTime_s;
        /// <summary>
        /// Subtracted from DateTime.UtcNow ticks to bring the clock into the time base of the
        /// trigger timestamps.
        /// </summary>
        private readonly long _referenceTimeDiff;
        private readonly int _scoreboardCount;
        private List<GazBoardLine> _activeLines;
        private readonly SerialCommunicator _serialCom;
        /// <summary>
        /// Started lines that found the board full, promoted first-in first-out when an active line
        /// is removed.
        /// </summary>
        private Queue<GazBoardLine> _outstandingLines;
        private Rounding _rounding;
        private short _precision;
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// The loop starts here and runs until Stop cancels the token; standingFinishTime_s and
        /// standingIntermediateTime_s become the drag times in seconds.
        /// </summary>
        public GazBoardManager(int scoreboardCount, int standingFinishTime_s, int standingIntermediateTime_s, long referenceTimeDiff, SerialCommunicator communicator, short precision, Rounding rounding)
        {
            _scoreboardCount = scoreboardCount;
            _activeLines = new List<GazBoardLine>(_scoreboardCount > _MAX_ACTIVE_LINES ? _MAX_ACTIVE_LINES : _scoreboardCount);
            _outstandingLines = new Queue<GazBoardLine>();
            _referenceTimeDiff = referenceTimeDiff;
            _rounding = rounding;
            _precision = precision;
            _finishDragTime_s = standingFinishTime_s;
            _intermediateDragTime_s = standingIntermediateTime_s;
            _tokenSource = new CancellationTokenSource();
            var ct = _tokenSource.Token;
            Task.Run(() => StartSerialGazTask(ct), ct);
            _serialCom = communicator;
        }

        public void UpdateTimingSetupSettings(short precision, Rounding rounding)
        {
            _precision = precision;
            _rounding = rounding;
        }

        /// <summary>
        /// Compares only the milliseconds component (0 to 999) of the absolute difference with 100;
        /// used with the tenths running format.
        /// </summary>
        private bool CheckTimeoutMS(DateTime now, DateTime reference)
        {
            var diff = now - reference;
            diff = diff.Duration();
            return diff.Milliseconds > 100;
        }

        /// <summary>
        /// Uses only the seconds component (0 to 59) of the absolute difference; used with the
        /// minutes-and-seconds running format.
        /// </summary>
        private bool CheckTimeoutS(DateTime now, DateTime reference)
        {
            var diff = now - reference;
            diff = diff.Duration();
            return diff.Seconds >= 1;
        }

        private void StartSerialGazTask(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A single active line gets the finer format with tenths; two or more lines get
                // minutes and seconds only.
                var format = _activeLines.Count == 1 ? GazFormat.RunningTime_HHMMSSz : GazFormat.RunningTime_MMSS;
                lock (_linesLock)
                {
                    // First update the gaz board address.
                    for (int i = 0; i < _activeLines.Count; ++i)
                    {
                        var line = _activeLines[i];
                        // Every pass re-addresses each active line by its list index, so addresses
                        // set elsewhere hold only until the next pass.
                        line.UpdateAddress((GazAddress)i);
                        // Current time in the triggers' time base, so subtracting
                        // StartTimestamp100ns gives the elapsed run.
                        long systemUtcTicks = DateTime.UtcNow.Ticks - _referenceTimeDiff;

                        // The finish is sent once; LastTimeStamp then marks when it went up, so
                        // the drag time counts from display, not from the finish itself.
                        if (line.FinishTimestamp100ns != 0 && !line.DisplayingFinish)
                        {
                            var finishTime = new DateTime(line.FinishTimestamp100ns);
                            line.LastTimeStamp = new DateTime(systemUtcTicks);
                            GazFormat gazformat = GetGAZFinishFormatByPrecision(_precision);
                            var data = line.SetFinishTime(gazformat, finishTime);
                            line.DisplayingFinish = true;
                            _serialCom.WriteBlocking(data);
                            break;
                        }
                        if (line.DisplayingFinish)
                        {
                            // Once more than _finishDragTime_s seconds have passed since display,
                            // the line leaves the board; e.g. 5 s gives a threshold of 5000 ms.
                            if (HasDragTimePassed(line.LastTimeStamp.Ticks, systemUtcTicks, _finishDragTime_s * 1000))
                            {
                                // HandleFinishedLine takes _linesLock again, which is allowed
                                // because the lock is re-entrant for this thread.
                                HandleFinishedLine(line);
                                // The list has just shrunk, so continuing the index loop would
                                // skip or overrun lines; the next pass starts fresh.
                                break;
                            }
                        }

                        // Total times follow the same show-then-drag path as finishes and use the
                        // same finish drag time.
                        if (line.TotalTimestamp100ns != 0 && !line.DisplayingTotal)
                        {
                            var totalTime = new DateTime(line.TotalTimestamp100ns);
                            line.LastTimeStamp = new DateTime(systemUtcTicks);
                            GazFormat gazformat = GetGAZFinishFormatByPrecision(_precision);
                            var data = line.SetTotalTime(gazformat, totalTime);
                            line.DisplayingTotal = true;
                            _serialCom.WriteBlocking(data);
                            break;
                        }
                        if (line.DisplayingTotal)
                        {
                            if (HasDragTimePassed(line.LastTimeStamp.Ticks, systemUtcTicks, _finishDragTime_s * 1000))
                            {
                                HandleFinishedLine(line);
                                break;
                            }
                        }

                        if (line.IntermediateTimestamp100ns != 0 && !line.DisplayingIntermediate)
                        {
                            // The split is the elapsed time from start to the intermediate
                            // trigger, rounded by RuntimeProcessor to the current precision and
                            // rounding.
                            var intermediateSplitTime = new DateTime(RuntimeProcessor.Process(line.IntermediateTimestamp100ns - line.StartTimestamp100ns, _precision, _rounding));
                            GazFormat gazformat = GetGAZFinishFormatByPrecision(_precision);
                            var data = line.SetIntermediateTime(gazformat, intermediateSplitTime, line.IntermediateChannel);
                            line.DisplayingIntermediate = true;
                            _serialCom.WriteBlocking(data);
                            break;
                        }
                        if (line.DisplayingIntermediate)
                        {
                            // The intermediate drag counts from the intermediate trigger itself,
                            // converted through DtoHelper, not from when the split went up.
                            if (HasDragTimePassed(DtoHelper<ServerTimeDto>.UnixTimestamp100NanosecondsToDateTime(line.IntermediateTimestamp100ns, 0).Ticks, systemUtcTicks, _intermediateDragTime_s * 1000))
                            {
                                // Clearing the flag and the timestamp lets the running time
                                // resume, and a later intermediate trigger can show again.
                                line.DisplayingIntermediate = false;
                                line.IntermediateTimestamp100ns = 0;
                                break;
                            }
                        }

                        // Running time is only written while no finish, total or split is on
                        // display.
                        if (!line.DisplayingFinish && !line.DisplayingIntermediate && !line.DisplayingTotal)
                        {
                            // The elapsed run as a DateTime, so its hour, minute and second parts
                            // feed the time format.
                            var runningTime = new DateTime(systemUtcTicks - line.StartTimestamp100ns);
                            var timeout = format == GazFormat.RunningTime_HHMMSSz ? CheckTimeoutMS(runningTime, line.LastTimeStamp) : CheckTimeoutS(runningTime, line.LastTimeStamp);
                            // A zero LastTimeStamp, as set by the GazBoardLine constructor, forces
                            // the first write at once; here LastTimeStamp holds the last written
                            // running time, not wall time.
                            if (line.LastTimeStamp.Ticks == 0 | timeout)
                            {
                                line.LastTimeStamp = runningTime;
                                var data = line.UpdateTime(format, runningTime);
                                _serialCom.WriteBlocking(data);
                            }
                        }
                    }
                }
                // Short pause per pass; Stop waits 100 ms, longer than this, for the loop to see
                // cancellation.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Maps digits kept after the second to a finish format: 3 or more gives thousandths, 2
        /// hundredths, 1 tenths, and anything lower whole seconds.
        /// </summary>
        private GazFormat GetGAZFinishFormatByPrecision(short precision)
        {
            if (precision >= 3)
            {
                return GazFormat.FinishTime_HHMMSSzht_Rank;
            }
            if (precision == 2)
            {
                return GazFormat.FinishTime_HHMMSSzh_Rank;
            }
            if (precision == 1)
            {
                return GazFormat.FinishTime_HHMMSSz_Rank;
            }
            return GazFormat.FinishTime_HHMMSS_Rank;
        }

        /// <summary>
        /// Absolute difference of two tick counts compared in milliseconds; a difference exactly
        /// equal to the threshold does not count as passed.
        /// </summary>
        private bool HasDragTimePassed(long start, long end, int dragTime_ms)
        {
            var endTime = new DateTime(end);
            var startTime = new DateTime(start);
            var diff = (endTime - startTime).Duration();
            return (diff.TotalMilliseconds > dragTime_ms);
        }

        /// <summary>
        /// Removes a line whose finish or total has stood long enough, blanks its slot and fills
        /// the gap from the queue.
        /// </summary>
        private void HandleFinishedLine(GazBoardLine line)
        {
            lock (_linesLock)
            {
                int lineCount = _activeLines.Count;
                _activeLines.Remove(line);
                GazAddress? newAddress = line.GetAddress();
                // After removal the loop re-addresses the remaining lines to indices 0 to
                // lineCount-2, so slot lineCount-1 would keep stale text and the clear is sent
                // there; e.g. with 3 lines and the middle one done, slots 0 and 1 are rewritten
                // and slot 2 is blanked.
                line.UpdateAddress((GazAddress)(lineCount - 1));
                _serialCom.WriteBlocking(line.Clear());
                // A line at None had no slot to free, so the longest running line is pushed off
                // the board to make one.
                if (newAddress == GazAddress.None)
                {
                    newAddress = ReplaceNoneAddressedLine() ?? GazAddress.None;
                }
                if (_outstandingLines.Count > 0 && newAddress != null)
                {
                    var outLine = _outstandingLines.Dequeue();
                    outLine.UpdateAddress(newAddress.Value);
                    InsertToActiveLines(outLine);
                }
            }
        }

        /// <summary>
        /// The earliest StartTimestamp100ns wins, a tie keeps the line earlier in the list, and
        /// null comes back when nothing is active.
        /// </summary>
        private GazBoardLine GetLongestRunningLine()
        {
            if (_activeLines.Count > 0)
            {
                var line = _activeLines[0];
                foreach (var gazBoardLine in _activeLines)
                {
                    if (gazBoardLine.StartTimestamp100ns < line.StartTimestamp100ns)
                    {
                        line = gazBoardLine;
                    }
                }

                return line;
            }
            return null;
        }

        /// <summary>
        /// DSQ triggers are dropped, a CLEAR on C0 removes that bib, C0 starts a line, C2 to C8
        /// record a split, and C1 or any other channel changes nothing here.
        /// </summary>
        public void AddTrigger(TriggerDto trigger)
        {
            if(trigger.Type == TriggerTypeMethods.GetStringRepresentation(TriggerType.DSQ))
            {
                return;
            }
            // A CLEAR on a channel other than C0 is not treated as a clear and falls through to
            // the channel switch below.
            if(trigger.Type == TriggerTypeMethods.GetStringRepresentation(TriggerType.CLEAR))
            {
                if (trigger.TimingChannel == "C0")
                {
                    HandleClearTrigger(trigger);
                    return;
                }
            }
            switch (trigger.TimingChannel)
            {
                case "C2":
                case "C3":
                case "C4":
                case "C5":
                case "C6":
                case "C7":
                case "C8":
                    HandleIntermediateTrigger(trigger);
                    break;
                case "C0":
                    HandleC0Trigger(trigger);
                    break;
                case "C1":
                    // Finishes reach the board through the public HandleC1Trigger and the ranking
                    // handlers instead.
                    break;
            }
        }

        /// <summary>
        /// Removes a bib from the board or from the queue; only a bib that was on the board frees
        /// an address, so only then is a queued line promoted.
        /// </summary>
        private void HandleClearTrigger(int bib)
        {
            GazAddress? freedAddress = default(GazAddress?);

            lock (_linesLock)
            {
                // check if the line is active
                GazBoardLine line = _activeLines.Where(l => l.Bib == bib).FirstOrDefault();
                if (line != null)
                {
                    freedAddress = line.GetAddress();
                    _activeLines.Remove(line);
                    var data = line.Clear();
                    _serialCom.WriteBlocking(data);
                    // Clearing a line at None frees no slot, so the longest running line gives up
                    // its address instead.
                    if (line.GetAddress() == GazAddress.None)
                    {
                        freedAddress = ReplaceNoneAddressedLine() ?? GazAddress.None;
                    }
                }
                // otherwise check if it is not active yet
                else if (_outstandingLines.Any(p => p.Bib == bib))
                {
                    // Rebuilding the queue without the bib keeps the remaining lines in order.
                    _outstandingLines = new Queue<GazBoardLine>(_outstandingLines.Where(p => p.Bib != bib));
                }
                if (_outstandingLines.Count > 0 && freedAddress != null)
                {
                    var outLine = _outstandingLines.Dequeue();
                    outLine.UpdateAddress(freedAddress.Value);
                    // Added directly rather than through InsertToActiveLines; the loop sets its
                    // address by list index on the next pass.
                    _activeLines.Add(outLine);
                }
            }
        }

        private void HandleClearTrigger(TriggerDto trigger)
        {
            HandleClearTrigger(trigger.Startnumber.StartNumber);
        }

        /// <summary>
        /// Blanks the longest running line's current slot, moves that line to None and returns the
        /// freed address, or null when no line is active.
        /// </summary>
        private GazAddress? ReplaceNoneAddressedLine()
        {
            var longestLine = GetLongestRunningLine();
            if (longestLine != null)
            {
                var data = longestLine.Clear();
                _serialCom.WriteBlocking(data);
                var address = longestLine.GetAddress();
                longestLine.UpdateAddress(GazAddress.None);
                return address;
            }
            return null;
        }

        /// <summary>
        /// Records a finish for the trigger's bib, or a total when totalRuntime is given; a rank of
        /// 0 leaves the stored rank unchanged.
        /// </summary>
        public void HandleC1Trigger(TriggerDto trigger, long? totalRuntime, int rank = 0)
        {
            HandleC1Trigger(trigger.Startnumber.StartNumber, trigger.Timestamp, totalRuntime, rank);
        }

        private void HandleC1Trigger(int bib, long timestamp, long? totalRuntime, int rank = 0)
        {
            lock (_linesLock)
            {
                GazBoardLine line = _activeLines.Where(l => l.Bib == bib).FirstOrDefault();
                // Applies only while no finish is recorded, so once FinishTimestamp100ns is set
                // later finishes for the bib are ignored.
                if (line != null && line.FinishTimestamp100ns == 0)
                {
                    if (rank > 0)
                    {
                        line.Rank = rank;
                    }
                    if (totalRuntime != null)
                    {
                        // A total replaces any earlier total and leaves FinishTimestamp100ns at
                        // zero, so the loop shows it through the total branch.
                        line.TotalTimestamp100ns = totalRuntime.Value;
                        return;
                    }
                    line.FinishTimestamp100ns = timestamp;
                }
                else if (_outstandingLines.Any(p => p.Bib == bib))
                {
                    _outstandingLines = new Queue<GazBoardLine>(_outstandingLines.Where(p => p.Bib != bib));
                }
            }
        }

        /// <summary>
        /// Stores the split on the bib's active line for the loop to show, while queued bibs get no
        /// split; channels C2 to C8 all map to 'A'.
        /// </summary>
        private void HandleIntermediateTrigger(TriggerDto trigger)
        {
            char splitChannel = MapIntermediateTimingChannel(trigger.TimingChannel);
            lock (_linesLock)
            {
                GazBoardLine line = _activeLines.Where(l => l.Bib == trigger.Startnumber.StartNumber).FirstOrDefault();
                if (!string.IsNullOrEmpty(splitChannel.ToString()) && line != null)
                {
                    line.IntermediateChannel = splitChannel;
                    line.IntermediateTimestamp100ns = trigger.Timestamp;
                }
            }
        }

        /// <summary>
        /// Each C0 start builds a new line that goes through InsertToActiveLines if the board has
        /// room and waits in the queue otherwise.
        /// </summary>
        private void HandleC0Trigger(TriggerDto trigger)
        {
            lock (_linesLock)
            {
                int bib = trigger.Startnumber.StartNumber;
                GazAddress address = GetNextFreeAddress();
                var line = new GazBoardLine(trigger.Timestamp, GazFormat.RunningTime, address, bib);
                if (_activeLines.Count < _scoreboardCount)
                {
                    InsertToActiveLines(line);
                }
                else
                {
                    _outstandingLines.Enqueue(line);
                }
                // Keeps the active list in start order, so after the loop re-addresses by index
                // the earliest starter holds the first slot.
                _activeLines = _activeLines.OrderBy(l => l.StartTimestamp100ns).ToList();
            }
        }

        private void InsertToActiveLines(GazBoardLine line)
        {
            // A restart of a bib already on the board replaces that line and inherits its address.
            GazBoardLine sameBibLine = _activeLines.Where(l => l.Bib == line.Bib).FirstOrDefault();
            if (sameBibLine != null)
            {
                _activeLines.Remove(sameBibLine);
                line.UpdateAddress(sameBibLine.GetAddress());
            }

            // With no line at None, the new line takes None; if the line at None started later
            // than the new one, they swap, so the new line takes None and the later one gets its
            // address.
            var noneAddressLine = _activeLines.Where(l => l.GetAddress() == GazAddress.None).FirstOrDefault();
            if (noneAddressLine == null)
            {
                line.UpdateAddress(GazAddress.None);
            }
            else if (noneAddressLine.StartTimestamp100ns > line.StartTimestamp100ns)
            {
                GazAddress tempAddress = line.GetAddress();
                line.UpdateAddress(GazAddress.None);
                noneAddressLine.UpdateAddress(tempAddress);
            }
            _activeLines.Add(line);
        }

        private char MapIntermediateTimingChannel(string timingChannel)
        {
            switch (timingChannel)
            {
                case "C2":
                case "C3":
                case "C4":
                case "C5":
                case "C6":
                case "C7":
                case "C8":
                    return 'A';
                default:
                    return ' ';
            }
        }

        /// <summary>
        /// Returns the first GazAddress value, in Enum.GetValues order, that no active line holds,
        /// or None when every value is held or None itself comes first.
        /// </summary>
        private GazAddress GetNextFreeAddress()
        {
            foreach (GazAddress address in Enum.GetValues(typeof(GazAddress)))
            {
                if (!_activeLines.Any(p => p.GetAddress() == address))
                {
                    return address;
                }
            }
            return GazAddress.None;
        }

        /// <summary>
        /// Cancels the loop and waits 100 ms so a pass in progress can end; the task is not joined.
        /// </summary>
        public void Stop()
        {
            _tokenSource.Cancel();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Each key is a bib; its run time goes in as the finish timestamp with its rank, and no
        /// total is passed.
        /// </summary>
        public void HandleHeatRanking(IDictionary<int, RankingDto.RankingEntryDto> ranking)
        {
            foreach (var rankEntry in ranking)
            {
                HandleC1Trigger(rankEntry.Key, rankEntry.Value.RunTime, null, rankEntry.Value.Rank);
            }
        }

        /// <summary>
        /// Only entries marked IsTotal are used; the run time goes in as both timestamp and total,
        /// so the line shows a total with rank.
        /// </summary>
        public void HandleEventRanking(IDictionary<int, RankingEntry> ranking)
        {
            foreach (var rankEntry in ranking)
            {
                if (rankEntry.Value.IsTotal)
                {
                    HandleC1Trigger(rankEntry.Key, rankEntry.Value.RunTime, rankEntry.Value.RunTime, rankEntry.Value.Rank);
                }
            }
        }

        /// <summary>
        /// A DNF clears the bib in the same way as a CLEAR trigger on C0.
        /// </summary>
        public void HandleDNF(int bib)
        {
            HandleClearTrigger(bib);
        }

        /// <summary>
        /// Blanks the slot of every active line and empties the queue.
        /// </summary>
        public void ClearLanes()
        {
            lock (_linesLock)
            {
                // Iterates a copy, because removing from the list inside its own foreach would
                // throw.
                foreach(var line in _activeLines.ToList())
                {
                    _activeLines.Remove(line);
                    var data = line.Clear();
                    _serialCom.WriteBlocking(data);
                }
                _outstandingLines.Clear();
            }
        }

    }
}
