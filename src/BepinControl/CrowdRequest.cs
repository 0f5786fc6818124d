using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace BepinControl
{
    /*
     * One effect request from Crowd Control: a JSON object ended by a NUL byte
     */
    public class CrowdRequest
    {
        public static readonly byte KEEPALIVE_TYPE = 255;

        public uint id;
        public string code;
        // Milliseconds, 0 when the request has no duration
        public int duration;
        public string viewer;
        public int type;

        // Reads one request; null for an empty message
        public static CrowdRequest Recieve(ControlClient client, Socket socket)
        {
            List<byte> bytes = new List<byte>();
            byte[] buffer = new byte[1];

            while (true)
            {
                // A closed connection reads nothing, and ClientLoop then reconnects
                if (socket.Receive(buffer) == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                if (buffer[0] == 0)
                {
                    break;
                }
                bytes.Add(buffer[0]);
            }

            if (bytes.Count == 0)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<CrowdRequest>(Encoding.UTF8.GetString(bytes.ToArray()));
        }

        public uint GetReqID()
        {
            return id;
        }

        public string GetReqCode()
        {
            return code;
        }

        public bool IsKeepAlive()
        {
            return type == KEEPALIVE_TYPE;
        }
    }
}
