/*
 * Holds the JSON settings shared by the REST controller and the websocket handlers. It also
 * unpacks the push envelope into dtos, builds trigger dtos from section times, and converts
 * between unix timestamps and DateTime. The settings use camel-case property names and write enums
 * as strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using static Time.NETConnector.Dto.HeatCycleDto.RunEntryDto.RunEntryData;

namespace Time.NETConnector.Dto
{
    /**
     * Every entity pushed over the websocket comes in one envelope:
     * 
     *  { "entityType": "<class name of the dto>", "notificationType": "<NotificationType name>", "entity": { ... } }
     * 
     * and for a bulk notification type "entities": [ ... ] in place of "entity".
     */
    public class DtoHelper<T>
    {
        public const string _ENTITY_TYPE = "entityType";
        public const string _NOTIFICATION_TYPE = "notificationType";
        public const string _ENTITY = "entity";
        public const string _ENTITIES = "entities";

        private static readonly long _UNIX_EPOCH_TICKS = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter() }
        };

        /// <summary>
        /// Static initializers run in text order, so this line must stay below JsonSettings, which
        /// it reads.
        /// </summary>
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(JsonSettings);

        public static T CreateDto(string body)
        {
            JToken entity = JObject.Parse(body)[_ENTITY];
            // A missing entity gives default(T), which is null for classes; invalid JSON makes
            // Parse throw.
            return entity == null ? default(T) : entity.ToObject<T>(_serializer);
        }

        public static List<T> CreateDtos(string body)
        {
            JToken entities = JObject.Parse(body)[_ENTITIES];
            // A missing array gives an empty list, never null.
            return entities == null ? new List<T>() : entities.ToObject<List<T>>(_serializer);
        }

        public static TriggerDto CreateTriggerDto(int startNumber, SectionTimeDto section, TriggerType type, string channel)
        {
            // The trigger keeps the section's time and offset unchanged and is always marked
            // valid.
            return new TriggerDto
            {
                Timestamp = section.Timestamp_100ns,
                TimeOffset = section.TimeOffset_m,
                TimingChannel = channel,
                Type = TriggerTypeMethods.GetStringRepresentation(type),
                Valid = true,
                Startnumber = new TriggerStartnumberDto { StartNumber = startNumber }
            };
        }

        public static DateTime UnixTimestampSecondsToDateTime(long timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }

        public static long DateTimeToUnixSecondsTimestamp(DateTime dateTime)
        {
            // A DateTime of unspecified kind is taken as local time.
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        public static DateTime UnixTimestamp100NanosecondsToDateTime(long timestamp, int offsetMinutes)
        {
            // Ticks are 100 ns, so the unix value adds to the epoch's ticks directly, and the
            // offset adds 600,000,000 ticks a minute; 60 minutes adds one hour, and the result is
            // wall time at that offset with Kind Unspecified.
            return new DateTime(_UNIX_EPOCH_TICKS + timestamp + offsetMinutes * TimeSpan.TicksPerMinute);
        }
    }
}
