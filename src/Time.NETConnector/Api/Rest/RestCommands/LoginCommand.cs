/*
 * Exchanges an email and password for the matching user record. Execute posts the credentials as a
 * JSON body and takes the first user in the reply. A missing user, or one without an email, counts
 * as a failed login and raises BadCredentialsException instead of returning null. ExecuteAsync
 * runs the same logic on a thread-pool task, so that exception surfaces from the awaited task.
 */
using System.Collections.Generic;
using RestSharp;
using System.Threading.Tasks;
using MELRILOR.NetConnector.Dto;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Dto;
using System.Linq;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class LoginCommand : IRestCommand<UserDto>
    {
        private static readonly string _API_USER_LOGIN = "/melrilor/api/user/login";

        private string _username;
        private string _password;

        /// <summary>
        /// Creates a command to request the user information of given credentials
        /// </summary>
        /// <param name="email">Email of user account.</param>
        /// <param name="password">Password of user account.</param>
        public LoginCommand(string email, string password)
        {
            // The email is kept as the username and sent in the Username field of the login body.
            _username = email;
            _password = password;
        }

        public Task<UserDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public UserDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_USER_LOGIN, Method.POST);
            request.AddJsonBody(new LoginDto() { Username = _username, Password = _password });

            UserDto userDto = api.Execute<List<UserDto>>(request).Data.FirstOrDefault();

            if(userDto == null || userDto.Email == null)
            {
                throw new BadCredentialsException("The provided userdata is invalid.");
            }

            return userDto;
        }
    }
}
