/*
 * Builds the fixed-width text for one scoreboard line in a 23-character buffer of spaces. The bib,
 * a marker, a time and a rank go to fixed positions, all shifted right by one when the line has an
 * address. UpdateTime rebuilds the buffer for running times, while the standing-time setters
 * overwrite the marker after the bib with a channel character. Build puts the address character in
 * front, trims to 22 or 23 characters and appends a carriage return.
 */
using System;
using System.Text;

namespace Time.NETConnector.Logic.GAZ
{
    public class GazStringBuilder
    {
        /// <summary>
        /// Buffer size including the address position; without an address only the first 22
        /// characters are sent.
        /// </summary>
        private const int _GAZ_STRING_LENGTH = 23;
        /// <summary>
        /// Time field start before the address offset; the bib and marker fill positions 0 to 3.
        /// </summary>
        private const int _DEFAULT_GAZ_TIME_INDEX = 8;

        private StringBuilder _gazString;
        private int _bib;

        private GazFormat _format;
        private GazAddress _address;
        private bool _addressInUse;

        /// <summary>
        /// _addressInUse records whether the buffer currently reserves position 0 for the address.
        /// </summary>
        private GazStringBuilder(GazFormat format, GazAddress address, int bib)
        {
            _gazString = new StringBuilder(new string(' ', _GAZ_STRING_LENGTH));
            _format = format;
            _address = address;
            _addressInUse = address != GazAddress.None;
            _bib = bib;
        }

        public static GazStringBuilder Create(GazFormat format, GazAddress address, int bib)
        {
            return new GazStringBuilder(format, address, bib).SetBib(bib);
        }

        /// <summary>
        /// Writes the bib as three digits modulo 1000 followed by '.', e.g. bib 1234 becomes
        /// "234."; the check uses the format given at construction, and other formats leave the
        /// buffer unchanged.
        /// </summary>
        public GazStringBuilder SetBib(int bib)
        {
            int addressOffset = _address == GazAddress.None ? 0 : 1;
            switch (_format)
            {
                case GazFormat.RunningTime:
                case GazFormat.FinishTime_Rank:
                case GazFormat.RunningTime_MMSS:
                case GazFormat.RunningTime_HHMMSS:
                case GazFormat.RunningTime_HHMMSSz:
                    string strBib = String.Format("{0,3:D3}", bib % 1000);
                    for (int i = 0; i < strBib.Length; i++)
                    {
                        _gazString[addressOffset + i] = strBib[i];
                    }
                    _gazString[3 + addressOffset] = '.';
                    break;
                default:
                    break;
            }
            return this;
        }

        public GazStringBuilder SetTime(GazFormat format, DateTime dateTime)
        {
            int addressOffset = _address == GazAddress.None ? 0 : 1;
            _gazString[_DEFAULT_GAZ_TIME_INDEX] = ' ';
            StringBuilder strFormat = new StringBuilder();
            switch (format)
            {
                case GazFormat.RunningTime:
                case GazFormat.RunningTime_MMSS:
                    strFormat.Append(GetBaseTimeFormat(dateTime)).Append("    ");
                    break;
                case GazFormat.RunningTime_HHMMSS:
                case GazFormat.FinishTime_Rank:
                case GazFormat.FinishTime_HHMMSS_Rank:
                case GazFormat.TotalTime_Rank:
                    strFormat.Append(GetBaseTimeFormat(dateTime)).Append("    ");
                    break;
                case GazFormat.RunningTime_HHMMSSz:
                case GazFormat.FinishTime_HHMMSSz_Rank:
                    strFormat.Append(GetBaseTimeFormat(dateTime)).Append(".f").Append("  ");
                    break;
                case GazFormat.FinishTime_HHMMSSzh_Rank:
                    strFormat.Append(GetBaseTimeFormat(dateTime)).Append(".ff").Append(" ");
                    break;
                case GazFormat.FinishTime_HHMMSSzht_Rank:
                case GazFormat.FinishTime_NoRank:
                case GazFormat.TotalTime_NoRank:
                case GazFormat.Intermediate:
                    // Thousandths make 14 characters that reach the rank positions; SetRank runs
                    // afterwards and overwrites the two trailing spaces there.
                    strFormat.Append(GetBaseTimeFormat(dateTime)).Append(".fff").Append("  ");
                    break;
            }

            // The base part is always 8 characters, plus fraction and padding; e.g. 0:01:05.3 in
            // RunningTime_HHMMSSz uses "    m:ss.f  " and writes "    1:05.3  " at positions 8 to
            // 19, leaving 20 and 21 for the rank.
            string strTime = dateTime.ToString(strFormat.ToString());
            for (int i = 0; i < strTime.Length; i++)
            {
                _gazString[_DEFAULT_GAZ_TIME_INDEX + addressOffset + i] = strTime[i];
            }
            return this;
        }

        /// <summary>
        /// Right-aligned in 8 characters: 0:07:05 gives "    7:05", 0:12:05 "   12:05", 1:02:03 "
        /// 1:02:03" and 12:02:03 "12:02:03".
        /// </summary>
        private string GetBaseTimeFormat(DateTime time)
        {
            var leadingFormat = "    m:ss";

            if (time.Hour > 9)
            {
                leadingFormat = "HH:mm:ss";
            }
            else if (time.Hour > 0)
            {
                leadingFormat = " H:mm:ss";
            }
            else if (time.Minute > 9)
            {
                leadingFormat = "   mm:ss";
            }
            return leadingFormat;
        }

        /// <summary>
        /// Rewrites the bib at the new offset; other text already in the buffer keeps its position
        /// until UpdateTime or Clear rebuilds it.
        /// </summary>
        public GazStringBuilder SetAddress(GazAddress address)
        {
            _address = address;
            _addressInUse = address != GazAddress.None;
            SetBib(_bib);
            return this;
        }

        public GazAddress GetAddress()
        {
            return _address;
        }

        /// <summary>
        /// Starts from a blank buffer, so a channel character or rank left by a standing time is
        /// dropped.
        /// </summary>
        public GazStringBuilder UpdateTime(GazFormat format, DateTime dateTime)
        {
            _gazString = new StringBuilder(new string(' ', _GAZ_STRING_LENGTH));
            SetBib(_bib);
            return SetTime(format, dateTime);
        }

        public GazStringBuilder SetFinishTime(GazFormat format, DateTime time)
        {
            return SetStandingTime(format, time, 'C');
        }

        public GazStringBuilder SetTotalTime(GazFormat format, DateTime time)
        {
            return SetStandingTime(format, time, 'D');
        }

        public GazStringBuilder SetIntermediateTime(GazFormat format, DateTime time, char splitChannel)
        {
            return SetStandingTime(format, time, splitChannel);
        }

        private GazStringBuilder SetStandingTime(GazFormat format, DateTime time, char channel)
        {
            SetTime(format, time);
            int addressOffset = _address == GazAddress.None ? 0 : 1;
            // The channel character replaces the '.' after the bib: 'C' for a finish, 'D' for a
            // total or the split channel.
            _gazString[3 + addressOffset] = channel;
            return this;
        }

        /// <summary>
        /// The bib is not rewritten, so Build yields only the address character, if any, followed
        /// by spaces.
        /// </summary>
        public GazStringBuilder Clear()
        {
            _gazString = new StringBuilder(new string(' ', _GAZ_STRING_LENGTH));
            return this;
        }

        /// <summary>
        /// Writes two digits modulo 100 at positions 20 and 21 plus the address offset; rank 7
        /// gives "07", rank 123 gives "23", and zero or negative writes nothing.
        /// </summary>
        public GazStringBuilder SetRank(int rank)
        {
            if (rank > 0)
            {
                int rankOffset = 20;
                int addressOffset = _address == GazAddress.None ? 0 : 1;
                string strRank = String.Format("{0,2:D2}", rank % 100);
                _gazString[rankOffset + addressOffset] = strRank[0];
                _gazString[rankOffset + addressOffset + 1] = strRank[1];
            }
            return this;
        }

        public string Build()
        {
            bool hasAddress = _address != GazAddress.None;
            if (hasAddress && _addressInUse)
            {
                // The first character of the address enum name goes into position 0.
                _gazString[0] = _address.ToString()[0];
            }

            if (!hasAddress && _addressInUse)
            {
                _gazString.Remove(0, 1);
                _gazString.Append(" ");
                _addressInUse = false;
            }

            if (hasAddress && !_addressInUse)
            {
                _addressInUse = true;
                _gazString.Insert(0, _address.ToString());
            }

            // set the carriage return at the end of the GAZ string, which the address makes one character longer.
            int length = hasAddress ? _GAZ_STRING_LENGTH : _GAZ_STRING_LENGTH - 1;
            return _gazString.ToString().Substring(0, length) + "\r";
        }
    }
}
