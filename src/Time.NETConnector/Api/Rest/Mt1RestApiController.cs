/*
 * Sends RestSharp requests on one client whose CookieContainer carries cookies from one call to
 * the next, and turns each JSON answer into a ResponseDto<T>. Execute and ExecuteAsync both end in
 * ReadResponse, so the sync and async paths throw the same exceptions. Request bodies and answers
 * both go through the camel-case, string-enum settings of DtoHelper. A transport error is rethrown
 * as it is, an empty body becomes RestApiException UNKNOWN, and a status other than OK or ERROR is
 * mapped through ResponseAttribute to a specific exception.
 */
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest
{
    /**
     * Executes the requests of the rest commands on one client, which keeps the session cookie of the login.
     * 
     * Every answer is a ResponseDto: status 0 (OK) and -1 (ERROR) are handed back to the commands, 
     * any other status is a ResponseCode and thrown.
     */
    public class Mt1RestApiController
    {
        private const int _STATUS_OK = 0;
        private const int _STATUS_ERROR = -1;

        private readonly RestClient _client;

        public Mt1RestApiController(string baseUrl)
        {
            _client = new RestClient(baseUrl)
            {
                CookieContainer = new CookieContainer()
            };
            // Replaces RestSharp's default serializer, so AddJsonBody writes camel-case names and
            // writes enums as strings.
            _client.UseSerializer(() => new NewtonsoftSerializer());
        }

        public ResponseDto<T> Execute<T>(RestRequest request)
        {
            return ReadResponse<T>(_client.Execute(request));
        }

        public async Task<ResponseDto<T>> ExecuteAsync<T>(RestRequest request)
        {
            return ReadResponse<T>(await _client.ExecuteAsync(request));
        }

        private ResponseDto<T> ReadResponse<T>(IRestResponse response)
        {
            if (response.ErrorException != null)
            {
                // Network or RestSharp failures surface here, before the body is read.
                throw response.ErrorException;
            }

            ResponseDto<T> responseDto = JsonConvert.DeserializeObject<ResponseDto<T>>(response.Content, DtoHelper<T>.JsonSettings);
            // DeserializeObject yields null for an empty body, so the HTTP status is the only
            // detail left to put into the message.
            if (responseDto == null)
            {
                throw new RestApiException(ResponseCode.UNKNOWN, "Empty response: " + response.StatusCode);
            }
            if (responseDto.Status == _STATUS_OK || responseDto.Status == _STATUS_ERROR)
            {
                return responseDto;
            }

            // A status with no matching ResponseCode maps to UNKNOWN and ends in the default
            // branch.
            ResponseCode code = ResponseAttribute.GetResponseCode(responseDto.Status);
            switch (code)
            {
                case ResponseCode.AUTH_NOT_LOGGED_IN:
                    throw new SessionExpiredException(ResponseAttribute.Of(code).Message);
                case ResponseCode.AUTH_INVALID_CREDENTIALS:
                    throw new BadCredentialsException(ResponseAttribute.Of(code).Message);
                default:
                    throw new RestApiException(code, ResponseAttribute.Of(code).Message);
            }
        }

        private class NewtonsoftSerializer : IRestSerializer
        {
            public string[] SupportedContentTypes { get; } = { "application/json", "text/json" };
            public string ContentType { get; set; } = "application/json";
            public DataFormat DataFormat { get; } = DataFormat.Json;

            public string Serialize(object obj)
            {
                return JsonConvert.SerializeObject(obj, DtoHelper<object>.JsonSettings);
            }

            public string Serialize(Parameter parameter)
            {
                return Serialize(parameter.Value);
            }

            public T Deserialize<T>(IRestResponse response)
            {
                return JsonConvert.DeserializeObject<T>(response.Content, DtoHelper<T>.JsonSettings);
            }
        }
    }
}
