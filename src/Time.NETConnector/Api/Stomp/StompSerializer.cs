/*
 * Turns STOMP frames into text for the websocket and back, through one shared instance created by
 * the static constructor. Serialize writes the command, the headers and the body, ended by NUL.
 * Deserialize finds the blank line after the headers, accepting LF or CRLF line ends, reads the
 * command and the headers, and cuts the body at the first NUL. Header names and values are not
 * escaped or unescaped for CONNECT and CONNECTED, in either direction.
 */
using System;
using System.Text;

namespace Time.NETConnector.Api.Stomp
{
    /**
     * STOMP 1.2 frames:
     * 
     *  COMMAND\n
     *  header:value\n (one line a header, ':', '\n', '\r' and '\' escaped except in CONNECT and CONNECTED)
     *  \n
     *  body\0
     */
    public class StompSerializer
    {
        private const char _NUL = '\0';

        public static StompSerializer Instance { get; private set; }

        static StompSerializer()
        {
            Instance = new StompSerializer();
        }

        private StompSerializer()
        {
        }

        public string Serialize(StompMessage message)
        {
            bool escape = !IsConnectFrame(message.Command);
            StringBuilder frame = new StringBuilder(message.Command.ToString()).Append('\n');
            foreach (var header in message.Headers)
            {
                frame.Append(escape ? Escape(header.Key) : header.Key).Append(':')
                    .Append(escape ? Escape(header.Value) : header.Value).Append('\n');
            }
            return frame.Append('\n').Append(message.Body).Append(_NUL).ToString();
        }

        /**
         * Returns null for a heart-beat or anything that is not a STOMP frame.
         */
        public StompMessage Deserialize(string frame)
        {
            // Heart-beats are bare line ends, so a heart-beat trims to an empty string, has no
            // blank line and gives null below.
            string text = frame.TrimStart('\r', '\n');
            int headerEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
            int bodyStart = headerEnd + 2;
            int crlfEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // Takes whichever blank line comes first: for "MESSAGE\r\ndestination:/x\r\n\r\nhi\0"
            // only the CRLF form is found, so the body starts four characters after it, at "hi".
            if (crlfEnd >= 0 && (headerEnd < 0 || crlfEnd < headerEnd))
            {
                headerEnd = crlfEnd;
                bodyStart = crlfEnd + 4;
            }
            if (headerEnd < 0)
            {
                return null;
            }

            string[] lines = text.Substring(0, headerEnd).Split('\n');
            StompCommand command;
            if (!Enum.TryParse(lines[0].TrimEnd('\r'), out command))
            {
                return null;
            }

            StompMessage message = new StompMessage(command);
            bool unescape = !IsConnectFrame(command);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                int colon = line.IndexOf(':');
                // Lines without a colon, or with an empty name, are skipped; the value runs from
                // the first colon to the end of the line.
                if (colon > 0)
                {
                    string key = line.Substring(0, colon);
                    string value = line.Substring(colon + 1);
                    message.AddHeader(unescape ? Unescape(key) : key, unescape ? Unescape(value) : value);
                }
            }

            string body = text.Substring(bodyStart);
            int nul = body.IndexOf(_NUL);
            message.Body = nul >= 0 ? body.Substring(0, nul) : body;
            return message;
        }

        private static bool IsConnectFrame(StompCommand command)
        {
            return command == StompCommand.CONNECT || command == StompCommand.CONNECTED;
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again; for example a:b becomes a\cb.
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace(":", "\\c");
        }

        private static string Unescape(string value)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    // A backslash before any other character, including a second backslash, yields
                    // that character, and a backslash at the very end is kept as it is.
                    char next = value[++i];
                    result.Append(next == 'r' ? '\r' : next == 'n' ? '\n' : next == 'c' ? ':' : next);
                }
                else
                {
                    result.Append(value[i]);
                }
            }
            return result.ToString();
        }
    }
}
