/*
 * Builds the replies the plug-in sends over the Crowd Control socket. Newtonsoft.Json serializes
 * each object from its public fields, and the result is sent as one NUL-terminated UTF-8 frame.
 * CrowdResponse and TimedResponse answer a request by its id; EffectUpdateModern changes menu
 * entries. All of them go through the shared Write, whose one static lock keeps frames from
 * interleaving.
 */
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace BepinControl
{
    /*
     * Answer to a request: JSON ended by a NUL byte
     */
    public class CrowdResponse
    {
        /// <summary>
        /// Sent as its number, because the constructor stores it in the int field status.
        /// </summary>
        public enum Status
        {
            STATUS_SUCCESS = 0,
            STATUS_FAILURE = 1,
            STATUS_RETRY = 3,
            STATUS_PAUSED = 6,
            STATUS_RESUMED = 7,
            STATUS_FINISHED = 8
        }

        // Both the request thread and the timer thread send on the same socket
        private static readonly object sendLock = new object();

        public uint id;
        public string message;
        public int status;
        /// <summary>
        /// Serialized with every reply, so the receiver can tell an answer (0) from a menu update,
        /// which sets 1.
        /// </summary>
        public int type = 0;

        public CrowdResponse(uint id, Status status, string message = "")
        {
            this.id = id;
            this.status = (int)status;
            this.message = message;
        }

        public void Send(Socket socket)
        {
            Write(socket, this);
        }

        public static void Write(Socket socket, object message)
        {
            // The NUL marks the end of a frame, so it must follow the whole serialized text. The
            // bytes are built before the lock is taken, so only the send itself is serialized.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + '\0');
            lock (sendLock)
            {
                socket.Send(bytes);
            }
        }
    }

    public class TimedResponse : CrowdResponse
    {
        // Milliseconds
        public int timeRemaining;

        public TimedResponse(uint id, int timeRemaining, Status status, string message = "") : base(id, status, message)
        {
            this.timeRemaining = timeRemaining;
        }
    }

    /*
     * Shows, hides, enables or disables effects in the Crowd Control menu
     */
    public class EffectUpdateModern
    {
        public enum Status
        {
            STATUS_VISIBLE = 0x80,
            STATUS_NOTVISIBLE = 0x81,
            STATUS_SELECTABLE = 0x82,
            STATUS_NOTSELECTABLE = 0x83
        }

        public int type = 1;
        public int status;
        public string[] ids;

        public EffectUpdateModern(Status status, string[] codes)
        {
            this.status = (int)status;
            ids = codes;
        }

        public void Send(Socket socket)
        {
            CrowdResponse.Write(socket, this);
        }
    }
}
