/*
 * Builds STOMP frames through one shared fluent instance: calls on Instance set the command and
 * headers of a pending message, and Build returns a copy of it and starts a fresh one. Every
 * caller of Instance shares the pending message until Build runs, so a chain should run from its
 * first call to Build with no other chain in between.
 */
namespace Time.NETConnector.Api.Stomp
{
    public class StompMessageBuilder
    {
        #region Header constants:
        private const string _HEADER_DESTINATION = "destination";
        private const string _HEADER_ID = "id";
        #endregion
        public static StompMessageBuilder Instance { get; private set; }

        private StompMessage _message;

        static StompMessageBuilder()
        {
            Instance = new StompMessageBuilder();
        }

        private StompMessageBuilder()
        {
            _message = new StompMessage();
        }

        public StompMessageBuilder ConnectMessage()
        {
            SetCommand(StompCommand.CONNECT);
            SetHeader("accept-version", "1.2,1.1,1.0");
            // A heart-beat of 0,0 asks for no heart-beating in either direction.
            SetHeader("heart-beat", "0,0");
            SetHeader("host", "");
            return this;
        }

        public StompMessageBuilder SetCommand(StompCommand command)
        {
            _message.Command = command;
            return this;
        }

        public StompMessageBuilder AddId(string id)
        {
            SetHeader(_HEADER_ID, id);
            return this;
        }

        public StompMessageBuilder AddDestination(string destination)
        {
            SetHeader(_HEADER_DESTINATION, destination);
            return this;
        }

        public StompMessageBuilder AddHeader(string header, string value)
        {
            SetHeader(header, value);
            return this;
        }

        private void SetHeader(string header, string value)
        {
            _message.AddHeader(header, value);
        }

        public StompMessage Build()
        {
            StompMessage message = new StompMessage(_message);
            // Resetting keeps headers from this frame out of the next chain.
            _message = new StompMessage();
            return message;
        }
    }
}
