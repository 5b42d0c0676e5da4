using System;

namespace Time.NETConnector.Logic.GAZ
{
    /// <summary>
    /// Timing state for one bib, plus one builder that renders this line's display string.
    /// </summary>
    public class GazBoardLine
    {
        // The channel character shown with a split time.
        public char IntermediateChannel { get; set; }
        // Stores the full 100ns timestamp of the start event.
        public long StartTimestamp100ns { get; private set; }
        // Stores the full 100ns timestamp of the finish event.
        public long FinishTimestamp100ns { get; set; }
        // Stores the full 100ns timestamp of the total event.
        public long TotalTimestamp100ns { get; set; }
        // Indicates whether the finish time is currently displayed.
        public bool DisplayingFinish { get; set; }
        // Indicates whether the total time is currently displayed.
        public bool DisplayingTotal { get; set; }
        // Indicates whether the split time is currently displayed.
        public bool DisplayingIntermediate { get; set; }
        // Stores the last time the time sting was written to the gaz board to control the update times
        public DateTime LastTimeStamp { get; set; }
        public DateTime LastIntermediateTimestamp { get; set; }
        public long IntermediateTimestamp100ns { get; set; }
        /// <summary>
        /// Rank is read when a finish or total time is set, so assign it before those calls.
        /// </summary>
        public int Rank { get; set; }
        // Start number shown in this line.
        public int Bib { get; set; }
        private GazStringBuilder _gazString;

        public GazBoardLine(long startTimestamp100ns, GazFormat format, GazAddress address, int bib)
        {
            // Tick 0 is DateTime.MinValue, earlier than any real write time.
            LastTimeStamp = new DateTime(0);
            // Set only here. The private setter fixes the start for the life of the line.
            StartTimestamp100ns = startTimestamp100ns;
            Bib = bib;
            // The bib goes to the builder only here. Later changes to Bib are not passed on.
            _gazString = GazStringBuilder.Create(format, address, bib);
        }

        /// <summary>
        /// All methods share one builder. Each returns a fresh Build() of its accumulated state.
        /// </summary>
        public string UpdateTime(GazFormat format, DateTime dateTime)
        {
            _gazString.UpdateTime(format, dateTime);
            return _gazString.Build();
        }

        public string SetFinishTime(GazFormat format, DateTime time)
        {
            _gazString.SetFinishTime(format, time).SetRank(Rank);
            return _gazString.Build();
        }

        public string SetTotalTime(GazFormat format, DateTime time)
        {
            _gazString.SetTotalTime(format, time).SetRank(Rank);
            return _gazString.Build();
        }

        public string SetIntermediateTime(GazFormat format, DateTime split, char splitChannel)
        {
            _gazString.SetIntermediateTime(format, split, splitChannel);
            return _gazString.Build();
        }

        /// <summary>
        /// Returns no string. The new address shows only in the next built string.
        /// </summary>
        public void UpdateAddress(GazAddress address)
        {
            _gazString.SetAddress(address);
        }

        public GazAddress GetAddress()
        {
            return _gazString.GetAddress();
        }

        public override string ToString()
        {
            return _gazString.Build();
        }

        public string Clear()
        {
            _gazString.Clear();
            return _gazString.Build();
        }

    }
}
