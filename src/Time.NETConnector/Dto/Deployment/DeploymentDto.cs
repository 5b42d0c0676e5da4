/*
 * Describes deployed devices and their digital twins as JSON-bound objects. DeploymentDto maps its
 * fields through JsonProperty names. DigitalTwinDto and DeviceDto are attached by attribute to
 * converters that build them by hand from a loaded JObject; both converters only read, and writing
 * throws NotSupportedException. DigitalTwinDto also derives an ICCID by searching its assembly
 * parts.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Time.NETConnector.Dto.Deployment
{
    public class DeploymentDto : IDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("iccid")]
        public string Iccid { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("timingPoints")]
        public int TimingPoints { get; set; }

        public override string ToString()
        {
            return $"Device: Id={Id}, ICCID={Iccid} Type={Type} TimingPoints={TimingPoints}";
        }
    }

    public class DigitalTwinConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DigitalTwinDto);
        }

        /// <summary>
        /// Each of id, state, timestamp and classname must be present: GetValue returns null for a
        /// missing key, and the following ToString then throws. The JSON classname becomes Type,
        /// and timestamp is parsed from its text, so a value outside the long range throws.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            DigitalTwinDto digitalTwinDto = new DigitalTwinDto
            {
                Id = jObject.GetValue("id").ToString(),
                State = jObject.GetValue("state").ToString(),
                TimeStamp = long.Parse(jObject.GetValue("timestamp").ToString()),
                Type = jObject.GetValue("classname").ToString()
            };

            List<DigitalTwinDto.AssemblyPart> assemblyParts = new List<DigitalTwinDto.AssemblyPart>();
            // The assembly array must exist; each element is cast to an object and read into one
            // part.
            foreach (JToken assemblyToken in jObject["assembly"])
            {
                JObject assemblyObject = (JObject) assemblyToken;
                DigitalTwinDto.AssemblyPart assemblyPart = new DigitalTwinDto.AssemblyPart
                {
                    Id = assemblyObject.GetValue("id").ToString(),
                    State = assemblyObject.GetValue("state").ToString(),
                    Type = assemblyObject.GetValue("type").ToString(),
                    Configurations = new List<DigitalTwinDto.Configuration>(),
                };

                // Configuration is a JSON object, and iterating it yields its properties, which is
                // why each token casts to JProperty. For example, {"iccid":"123","apn":"x"}
                // becomes two entries: Name iccid with Value 123, and Name apn with Value x.
                foreach (JToken configuration in assemblyObject["configuration"])
                {
                    JProperty jItem = (JProperty) configuration;
                    DigitalTwinDto.Configuration parsedConfiguration = new DigitalTwinDto.Configuration
                    {
                        Name = jItem.Name,
                        Value = jItem.Value.ToString(),
                    };
                    assemblyPart.Configurations.Add(parsedConfiguration);
                }
                assemblyParts.Add(assemblyPart);
            }
            digitalTwinDto.Assembly = assemblyParts.ToArray();
            return digitalTwinDto;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class DeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DeviceDto);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            DeviceDto device = new DeviceDto
            {
                Id = jObject.GetValue("id").ToString(),
                DigitalTwinId = jObject.GetValue("digitalTwinId").ToString(),
                TimingPoints = int.Parse(jObject.GetValue("timingPoints").ToString()),
                Type = jObject.GetValue("type").ToString()
            };
            return device;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    [JsonConverter(typeof(DigitalTwinConverter))]
    public class DigitalTwinDto : IDto
    {
        public static readonly string STATE_COUPLED = "COUPLED";

        public class Configuration : IDto
        {
            public string Name;
            public string Value;
        }

        public class AssemblyPart : IDto
        {
            public string Id { get; set; }
            public string State { get; set; }
            public string Type { get; set; }
            public List<Configuration> Configurations { get; set; }
        }

        public long TimeStamp { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Scans parts in order. In the first part with Type UMTS and State ACTIVE that has a
        /// configuration named iccid, it returns that configuration's value; all comparisons are
        /// case-sensitive. Matching parts without iccid are passed over, no match gives an empty
        /// string, and Assembly must be set before reading.
        /// </summary>
        public string ICCID {
            get
            {
                foreach (AssemblyPart assemblyElement in Assembly)
                {
                    if (assemblyElement.Type.Equals("UMTS") && assemblyElement.State.Equals("ACTIVE")) {
                        foreach (Configuration config in assemblyElement.Configurations)
                        {
                            if (config.Name.Equals("iccid"))
                            {
                                return config.Value;
                            }
                        }
                    }
                }

                return string.Empty;
            }
        }

        public AssemblyPart[] Assembly { get; set; }

        public override string ToString()
        {
            // Assembly is left out of this text.
            return $"DigitalTwin: Id={Id}, TimeStamp={TimeStamp} Type={Type} State={State}";
        }
    }

    [JsonConverter(typeof(DeviceConverter))]
    public class DeviceDto : IDto
    {
        public string Id { get; set; }
        public string DigitalTwinId { get; set; }
        public string Type { get; set; }
        public int TimingPoints { get; set; }

        public override string ToString()
        {
            return $"Device: Id={Id}, DigitalTwinId={DigitalTwinId} Type={Type} TimingPoints={TimingPoints}";
        }
    }
}
