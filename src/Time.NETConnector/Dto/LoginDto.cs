/*
 * Carries a login username and password, serialized to JSON under the lowercase keys username and
 * password.
 */
using Newtonsoft.Json;
using Time.NETConnector.Dto;

namespace MELRILOR.NetConnector.Dto
{
    public class LoginDto : IDto
    {
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
    }
}
