using Time.NETConnector.Dto;

namespace TimeNetConnector.Communication
{
    /***
     *  Interface to be used for all methods sending data to timing software tools.
     **/
    public interface ICommunicator
    {
        /// <summary>
        /// One overload sends raw text, the other a trigger DTO; both go to every client.
        /// </summary>
        void SendToAllClients(string message);
        void SendToAllClients(TriggerDto dto);
    }
}
