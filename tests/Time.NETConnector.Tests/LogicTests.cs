/*
 * Unit tests for logic that needs no server: rounding run times to a precision, the fixed-width
 * lines sent to the GAZ board, and mapping a device channel through the timing setup's sections to
 * an output channel.
 */
using System;
using System.Collections.Generic;
using Time.NETConnector.Dto;
using Time.NETConnector.Logic;
using Time.NETConnector.Logic.GAZ;
using TimeNetConnector.Util;
using Xunit;

namespace Time.NETConnector.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// Precision p works in steps of 10^(7 - p). At p = 2 the step is 100000, so 123456789 cuts
        /// to 123400000 and rounds to 123500000, since 56789 is at least half a step. ROUND_UP at p
        /// = 1 lifts 120000001 to 121000000 for a remainder of 1, and p = 7 leaves the value
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData(Rounding.CUT_OFF, 2, 123456789L, 123400000L)]
        [InlineData(Rounding.ROUND, 2, 123456789L, 123500000L)]
        [InlineData(Rounding.ROUND_UP, 1, 120000001L, 121000000L)]
        [InlineData(Rounding.CUT_OFF, 7, 123456789L, 123456789L)]
        public void RuntimeIsRoundedToThePrecision(Rounding rounding, short precision, long runtime, long expected)
        {
            Assert.Equal(expected, RuntimeProcessor.Process(runtime, precision, rounding));
        }

        [Fact]
        public void RuntimePrecisionOutOfBoundsIsRejected()
        {
            // -1 and 8 are rejected with ArgumentException, while 1, 2 and 7 above are accepted.
            Assert.Throws<ArgumentException>(() => RuntimeProcessor.Process(1, -1, Rounding.ROUND));
            Assert.Throws<ArgumentException>(() => RuntimeProcessor.Process(1, 8, Rounding.ROUND));
        }

        [Fact]
        public void GazLinesShowRunningTimeFinishWithRankAndAddress()
        {
            GazBoardLine line = new GazBoardLine(0, GazFormat.RunningTime, GazAddress.None, 7);
            // A line holds the start number padded to three digits, then a marker ('.' while
            // running), then the time with 65 s shown as 1:05, then the rank field, 22 characters
            // before the carriage return.
            Assert.Equal("007.        1:05      \r", line.UpdateTime(GazFormat.RunningTime_MMSS, new DateTime(0).AddSeconds(65)));

            line.Rank = 3;
            // The finish formats mark the line with C and show a two-digit rank. Hundredths give
            // 1:05.43 from 65.432 s, while the plain rank format shows 1:05.
            Assert.Equal("007C        1:05.43 03\r", line.SetFinishTime(GazFormat.FinishTime_HHMMSSzh_Rank, new DateTime(0).AddSeconds(65.432)));
            Assert.Equal("007C        1:05    03\r", line.SetFinishTime(GazFormat.FinishTime_Rank, new DateTime(0).AddSeconds(65.432)));

            GazBoardLine addressed = new GazBoardLine(0, GazFormat.RunningTime, GazAddress.B, 12);
            string running = addressed.UpdateTime(GazFormat.RunningTime_HHMMSSz, new DateTime(0).AddMinutes(12).AddMilliseconds(3400));
            // the address goes in front of the 22 characters and the carriage return
            Assert.Equal("B012.       12:03.4    \r", running);
            // Intermediate times show thousandths, 4.25 s as 0:04.250, with the passed character
            // as the marker.
            Assert.Equal("B012A        0:04.250  \r", addressed.SetIntermediateTime(GazFormat.Intermediate, new DateTime(0).AddSeconds(4.25), 'A'));
            addressed.Rank = 12;
            Assert.Equal("B012C       12:03.40 12\r", addressed.SetFinishTime(GazFormat.FinishTime_HHMMSSzh_Rank, new DateTime(0).AddMinutes(12).AddMilliseconds(3400)));
            Assert.Equal("B                      \r", addressed.Clear());
        }

        [Fact]
        public void TimingSetupMapsSectionsOfDeviceChannelsAndFallsBackToUnknown()
        {
            // START maps to C0, FINISH to C1 and INTERMEDIATE n to C(n + 1), so INTERMEDIATE2 on
            // d1/C1 gives C3.
            TimingSetupMapper mapper = new TimingSetupMapper(new TimingSetupDto
            {
                Sections = new List<TimingSetupDto.TrackSectionDto>
                {
                    Section("START", "d1", "C0"),
                    Section("INTERMEDIATE2", "d1", "C1"),
                    Section("FINISH", "d2", "C0")
                }
            });
            Assert.Equal("C0", mapper.Map("d1", "C0"));
            Assert.Equal("C3", mapper.Map("d1", "C1"));
            Assert.Equal("C1", mapper.Map("d2", "C0"));
            // A device/channel pair that no section lists gives UNKNOWN, and so does an
            // intermediate number outside the mapping.
            Assert.Equal("UNKNOWN", mapper.Map("d2", "C1"));
            Assert.Equal("UNKNOWN", mapper.MapType("INTERMEDIATE9"));
        }

        private static TimingSetupDto.TrackSectionDto Section(string type, string deviceId, string channel)
        {
            return new TimingSetupDto.TrackSectionDto
            {
                Type = type,
                Devices = new List<TimingSetupDto.TrackSectionDto.TrackSectionSourcesDto>
                {
                    new TimingSetupDto.TrackSectionDto.TrackSectionSourcesDto { DeviceId = deviceId, Channel = channel }
                }
            };
        }
    }
}
