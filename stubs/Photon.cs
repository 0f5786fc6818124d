// Stand-in for Photon (PUN 2 and Realtime): one room on this machine. Only the local player runs a
// client here, so an event reaches this process when it is meant for the local player, and is
// handed to EventReceived on the main thread in the next frame, as PUN does.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        /// <summary>
        /// Left at the struct's default here, unlike Photon, whose SendReliable sets Reliability to
        /// true; RaiseEvent in this stub never reads its sendOptions anyway.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
    }

    public enum ReceiverGroup
    {
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Receive(EventData photonEvent)
        {
            EventReceived?.Invoke(photonEvent);
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly Queue<EventData> incoming = new Queue<EventData>();
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        internal static Player[] PlayerList = new Player[0];

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool IsConnected { get; internal set; }
        public static Player LocalPlayer { get; internal set; }
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;

        /// <summary>
        /// Takes effect at once and always returns true, unlike PUN, which sends the request to the
        /// server and changes MasterClient only when the room reports the switch.
        /// </summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            MasterClient = masterClientPlayer;
            Console.WriteLine($"[photon] master client is now {masterClientPlayer.NickName}");
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!IsConnected)
            {
                return false;
            }
            // Receivers is never read: with no TargetActors, the event comes back here only when
            // the local player is master client, unlike PUN, where Receivers picks the recipients.
            bool toLocal = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(LocalPlayer.ActorNumber)
                : IsMasterClient;
            if (toLocal)
            {
                lock (incoming)
                {
                    incoming.Enqueue(new EventData { Code = eventCode, CustomData = eventContent });
                }
            }
            return true;
        }

        internal static void DispatchIncomingCommands()
        {
            while (true)
            {
                EventData photonEvent;
                lock (incoming)
                {
                    if (incoming.Count == 0)
                    {
                        return;
                    }
                    photonEvent = incoming.Dequeue();
                }
                try
                {
                    NetworkingClient.Receive(photonEvent);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[photon] {e}");
                }
            }
        }

        // Only the master client may create room objects; the new object is active, as PUN makes it
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!IsMasterClient || !prefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                Console.WriteLine($"[photon] cannot instantiate room object {prefabName}");
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            instance.SetActive(true);
            Console.WriteLine($"[photon] room object {prefabName} at {position}");
            return instance;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }
    }

    public struct PhotonMessageInfo
    {
    }
}
