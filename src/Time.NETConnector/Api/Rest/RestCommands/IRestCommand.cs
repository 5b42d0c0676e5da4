/*
 * Defines a command that produces a T through the controller, either blocking or as a Task.
 */
using System.Threading.Tasks;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public interface IRestCommand<T>
    {
        T Execute(Mt1RestApiController api);
        Task<T> ExecuteAsync(Mt1RestApiController api);
    }
}
