/*
 * Runs REST commands against one Mt1RestApiController, whose base URL comes from application
 * settings: the dev URL when local is true, the regular one otherwise. When a command throws
 * SessionExpiredException, the invoker logs in again with the stored credentials on the same
 * controller and runs the command once more. A second expiry, or no stored credentials, surfaces
 * as AuthorizationFailedException. The sync and async paths follow the same flow.
 */
using System.Threading.Tasks;
using TimeNetConnector.Util;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest;
using Time.NETConnector.Api.Rest.RestCommands;
using TimeNetConnector.Properties;

namespace TimeNetConnector.Communication
{
    public class RestInvoker
    {
        private readonly Mt1RestApiController _api;

        public RestInvoker(bool local = false)
        {
            var baseUrl = local ? Settings.Default.BASE_URL_DEV : Settings.Default.BASE_URL; 
            _api = new Mt1RestApiController(baseUrl);
        }

        public T Invoke<T>(IRestCommand<T> command)
        {
            try
            {
                return command.Execute(_api);
            }

            catch (SessionExpiredException)
            {
                handleAuthorizationTimeout();
                // Only one retry happens, because Retry turns a second SessionExpiredException
                // into AuthorizationFailedException instead of logging in again.
                return Retry(command);
            }
        }

        public async Task<T> InvokeAsync<T>(IRestCommand<T> command)
        {
            try
            {
                return await command.ExecuteAsync(_api);
            }

            catch (SessionExpiredException)
            {
                handleAuthorizationTimeout();
                return await RetryAsync(command);
            }
        }
        
        private T Retry<T>(IRestCommand<T> command)
        {
            try
            {
                return command.Execute(_api);
            }

            catch (SessionExpiredException)
            {
                throw new AuthorizationFailedException("API communication failed.");
            }
        }
        
        private async Task<T> RetryAsync<T>(IRestCommand<T> command)
        {
            try
            {
                return await command.ExecuteAsync(_api);
            }

            catch (SessionExpiredException)
            {
                throw new AuthorizationFailedException("API communication failed.");
            }
        }



        /// <summary>
        /// Exceptions from the login other than a missing-credentials one propagate unchanged to
        /// the caller of Invoke or InvokeAsync.
        /// </summary>
        private void handleAuthorizationTimeout()
        {
            try
            {
                var credentials = CredentialManager.RetrieveCredentials();
                new LoginCommand(credentials.GetUsername(), credentials.GetPassword()).Execute(_api);
            }
            catch (NoStoredCredentialsException)
            {
                throw new AuthorizationFailedException("API communication failed.");
            }
        }
    }
}
