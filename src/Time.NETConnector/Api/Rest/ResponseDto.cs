/*
 * Envelope of every REST answer: a numeric status plus a typed payload.
 */
namespace Time.NETConnector.Api.Rest
{
    public class ResponseDto<T>
    {
        public int Status { get; set; }
        public T Data { get; set; }
    }
}
