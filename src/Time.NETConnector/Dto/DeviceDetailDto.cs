/*
 * Reads a device's detail from JSON by hand, because DeviceDetailDto carries the converter
 * attribute and Json.NET routes it here. The id is copied as text. Each property of
 * deviceComponents is turned into the dto type that its name selects, using the caller's
 * serializer and settings, and unknown names are skipped. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Time.NETConnector.Dto
{
    public class DeviceDetailConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DeviceDetailDto);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            DeviceDetailDto deviceDetail = new DeviceDetailDto
            {
                Id = jObject.GetValue("id")?.ToString(),
                DeviceComponents = new Dictionary<string, IDeviceComponent>()
            };

            JObject components = jObject["deviceComponents"] as JObject;
            // A missing or non-object deviceComponents gives a detail with an empty dictionary
            // rather than null.
            if (components == null)
            {
                return deviceDetail;
            }
            foreach (JProperty component in components.Properties())
            {
                Type componentType = GetComponentType(component.Name);
                // For example, {"BatteryInfo":{...},"Other":{}} yields one entry under
                // "BatteryInfo"; names are matched case-sensitively.
                if (componentType != null)
                {
                    deviceDetail.DeviceComponents[component.Name] = (IDeviceComponent)component.Value.ToObject(componentType, serializer);
                }
            }
            return deviceDetail;
        }

        private static Type GetComponentType(string name)
        {
            switch (name)
            {
                case "DeviceInfo": return typeof(DeviceInfoDto);
                case "TimingInfo": return typeof(TimingInfoDto);
                case "MobileInfo": return typeof(MobileInfoDto);
                case "BatteryInfo": return typeof(BatteryInfoDto);
                case "ChannelSettings": return typeof(ChannelSettingsDto);
                case "AppSettings": return typeof(AppSettingsDto);
                default: return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializing a DeviceDetailDto with Json.NET therefore throws.
            throw new NotSupportedException();
        }
    }

    [JsonConverter(typeof(DeviceDetailConverter))]
    public class DeviceDetailDto : IDto
    {
        public string Id { get; set; }
        public IDictionary<string, IDeviceComponent> DeviceComponents { get; set; }
    }
}
