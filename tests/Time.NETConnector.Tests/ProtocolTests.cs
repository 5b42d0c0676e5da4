/*
 * Tests the wire formats: STOMP frames written and parsed, JSON notification envelopes turned into
 * DTOs singly or in bulk, and triggers serialized as fixed-width ASCII lines with local time and
 * markers.
 */
using System;
using System.Collections.Generic;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Api.WS.Args;
using Time.NETConnector.Dto;
using Time.NETConnector.Protocol;
using Xunit;

namespace Time.NETConnector.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void StompFramesAreWrittenAndReadAsStomp12()
        {
            StompMessage subscribe = StompMessageBuilder.Instance
                .SetCommand(StompCommand.SUBSCRIBE).AddId("sub-0").AddDestination("/topic/a:b").Build();
            string frame = StompSerializer.Instance.Serialize(subscribe);
            // Frames use LF line ends and finish with a blank line and a NUL, and a colon in a
            // header value is escaped as \c.
            Assert.StartsWith("SUBSCRIBE\n", frame);
            Assert.Contains("destination:/topic/a\\cb\n", frame);
            Assert.EndsWith("\n\n\0", frame);

            // Parsing accepts CRLF line ends and an LF after the NUL, and it turns \c back into a
            // colon.
            StompMessage message = StompSerializer.Instance.Deserialize(
                "MESSAGE\r\ndestination:/topic/x\\cy\r\nsubscription:sub-1\r\n\r\n{\"a\":1}\0\n");
            Assert.Equal(StompCommand.MESSAGE, message.Command);
            Assert.Equal("/topic/x:y", message.Destination());
            Assert.Equal("sub-1", message.Headers["subscription"]);
            Assert.Equal("{\"a\":1}", message.Body);
            // Setting Body updates content-length to the UTF-8 byte count: the new body has 14
            // characters, and ü takes two bytes, giving 15.
            message.Body = "{\"n\":\"Müller\"}";
            Assert.Equal("15", message.Headers["content-length"]);

            // STOMP 1.2 leaves the headers of CONNECTED frames unescaped, so the backslash stays
            // as it is.
            StompMessage connected = StompSerializer.Instance.Deserialize("CONNECTED\nversion:1.2\nserver:a\\b\n\n\0");
            Assert.Equal("a\\b", connected.Headers["server"]);
            // A bare newline, as sent for a heart-beat, and an unknown command both parse to null.
            Assert.Null(StompSerializer.Instance.Deserialize("\n"));
            Assert.Null(StompSerializer.Instance.Deserialize("NOPE\n\n\0"));
        }

        [Fact]
        public void EntityEnvelopeIsReadSingleAndBulk()
        {
            string single = "{\"entityType\":\"CompetitorDto\",\"notificationType\":\"ENTITY_UPDATE\",\"entity\":{\"id\":\"c1\",\"startNumber\":7,\"userData\":{\"firstName\":\"Ann\"}}}";
            // A single notification carries its DTO under entity, and nested userData becomes a
            // string dictionary.
            CompetitorDto competitor = DtoHelper<CompetitorDto>.CreateDto(single);
            Assert.Equal("c1", competitor.Id);
            Assert.Equal(7, competitor.StartNumber);
            Assert.Equal("Ann", competitor.UserData["firstName"]);
            Assert.Equal(NotificationType.ENTITY_UPDATE, NotificationTypeMethods.GetNotificationType(single));
            Assert.False(NotificationTypeMethods.IsBulk(NotificationType.ENTITY_UPDATE));

            // Bulk notifications carry an entities array, which CreateDtos reads in order.
            string bulk = "{\"entityType\":\"CompetitorDto\",\"notificationType\":\"BULK_ADD\",\"entities\":[{\"id\":\"c1\"},{\"id\":\"c2\"}]}";
            List<CompetitorDto> competitors = DtoHelper<CompetitorDto>.CreateDtos(bulk);
            Assert.Equal(new[] { "c1", "c2" }, competitors.ConvertAll(c => c.Id));
            Assert.True(NotificationTypeMethods.IsBulk(NotificationTypeMethods.GetNotificationType(bulk)));
            // This passes with a new DTO that sets only Id, so CompetitorDto equality compares
            // values, not references.
            Assert.Equal(new CompetitorDto { Id = "c2" }, competitors[1]);

            // An unrecognised notificationType maps to UNDEFINED instead of failing.
            Assert.Equal(NotificationType.UNDEFINED, NotificationTypeMethods.GetNotificationType("{\"notificationType\":\"OTHER\"}"));
        }

        [Fact]
        public void DaldemexAsciiLineHoldsStartNumberChannelLocalTimeAndMarks()
        {
            // 2024-01-01 10:15:30.12345 UTC, shown at UTC+60 minutes
            long timestamp = (new DateTime(2024, 1, 1, 10, 15, 30, DateTimeKind.Utc).Ticks - new DateTime(1970, 1, 1).Ticks) + 1234500;
            // The timestamp counts 100 ns ticks from the Unix epoch. Adding the 60-minute
            // TimeOffset gives 11:15:30, and the extra 1234500 ticks show as .1234.
            TriggerDto trigger = new TriggerDto
            {
                Timestamp = timestamp,
                TimeOffset = 60,
                TimingChannel = "C1",
                TriggerSource = "manual",
                Startnumber = new TriggerStartnumberDto { StartNumber = 42 }
            };
            Assert.Equal("   42 C1  11:15:30.1234    \r", DaldemexAsciiSerializer.Instance.Serialize(trigger, false, false));
            Assert.Equal("   42 C1  11:15:30.1234  IM\r", DaldemexAsciiSerializer.Instance.Serialize(trigger, true, true));

            trigger.Type = TriggerTypeMethods.GetStringRepresentation(TriggerType.CLEAR);
            trigger.Inverse = true;
            Assert.Equal("   42 C1  11:15:30.1234 CI \r", DaldemexAsciiSerializer.Instance.Serialize(trigger, false, false));

            trigger.Type = TriggerTypeMethods.GetStringRepresentation(TriggerType.DSQ);
            trigger.Startnumber = null;
            // DSQ shows as D, and a missing start number prints as 0.
            Assert.Equal("    0 C1  11:15:30.1234 DI \r", DaldemexAsciiSerializer.Instance.Serialize(trigger, false, false));
        }

        [Fact]
        public void TriggerTypeStringsMapBack()
        {
            foreach (TriggerType type in new[] { TriggerType.CLEAR, TriggerType.DSQ, TriggerType.REGULAR })
            {
                // Each type's string representation maps back to the same type.
                Assert.Equal(type, TriggerDto.mapTypeString(TriggerTypeMethods.GetStringRepresentation(type)));
            }
        }
    }
}
