/*
 * Carries NetworkMessage objects, serialized to JSON, as Photon events on one event code. A client
 * registers a responder under its request id and sends a typed message to the master client. On
 * the host, OnEvent looks the type up in triggers, and an effect such as SpawnCollectableEffect
 * answers through SendResponse. That answer reaches the sender's OnEvent, which runs the responder
 * once. The CC_CONNECT and CC_ACTIVATE exchange makes all of this depend on the host running the
 * same mod version.
 */
using System;
using System.Collections.Generic;
using BepinControl.Effects;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;

namespace BepinControl.RPCCommands
{
    /*
     * Messages between the players' mods, sent as Photon events. Effects that touch other players
     * are run by the room's host, which answers the sender.
     */
    public class MessageHandler
    {
        public static readonly byte EVENT_CODE = 121;

        public class NetworkMessage
        {
            public string type;
            public uint id;
            /// <summary>
            /// senderID is the actor that waits for the answer; targetActor is the player the
            /// effect acts on.
            /// </summary>
            public int senderID;
            public int targetActor;
            /// <summary>
            /// After JSON deserialization the values are plain JSON types, such as long for whole
            /// numbers, so readers convert them with Convert rather than casting.
            /// </summary>
            public Dictionary<string, object> payload;
        }

        // What the host runs for each message type
        private static readonly Dictionary<string, Action<NetworkMessage>> triggers = new Dictionary<string, Action<NetworkMessage>>
        {
            { "player_heal", m => _ = PlayerHealEffect.Trigger(m) },
            { "player_hurt", m => _ = PlayerHurtEffect.Trigger(m) },
            { "player_revive", m => _ = PlayerReviveEffect.Trigger(m) },
            { "player_teleport", m => _ = PlayerTeleportEffect.Trigger(m) },
            { "spawn_enemy", SpawnEnemyEffect.Trigger },
            { "spawn_custom", m => _ = SpawnCustomItemEffect.Trigger(m) },
            { "spawn_collectable", m => _ = SpawnCollectableEffect.Trigger(m) },
            { "close_doors", m => _ = CloseAllDoors.Trigger(m) },
            { "destroy_random_item", m => _ = DamageRandomValuableEffect.Trigger(m) },
            { "override_voice", m => _ = PlayerVoiceOverrideEffect.Trigger(m) },
            { "update_haul", m => _ = UpdateHaulGoalEffect.Trigger(m) },
            { "upgrade_player", m => _ = UpgradePlayerEffect.Trigger(m) }
        };

        // Waiting effects, by request id
        private static readonly Dictionary<uint, Action<CrowdResponse.Status>> responders = new Dictionary<uint, Action<CrowdResponse.Status>>();

        /// <summary>
        /// A second registration under the same id replaces the first.
        /// </summary>
        public static void AddResponder(uint id, Action<CrowdResponse.Status> responder)
        {
            lock (responders)
            {
                responders[id] = responder;
            }
        }

        public static void RemoveResponder(uint id)
        {
            lock (responders)
            {
                responders.Remove(id);
            }
        }

        public static void SendMessageToHost(string type, uint id, int senderID, int targetActor, Dictionary<string, object> payload = null)
        {
            // ReceiverGroup.MasterClient delivers the event only to the room's host, the one
            // client that runs triggers.
            Send(new NetworkMessage { type = type, id = id, senderID = senderID, targetActor = targetActor, payload = payload },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        public static void SendResponse(uint id, int senderID, CrowdResponse.Status status, string message = "")
        {
            // The status travels as its int so it survives the JSON round trip; OnEvent converts
            // it back to the enum.
            SendToPlayer("response", id, senderID, new Dictionary<string, object> { { "status", (int)status }, { "message", message } });
        }

        private static void SendToPlayer(string type, uint id, int actor, Dictionary<string, object> payload)
        {
            // senderID is also set to the target, so the receiver sees itself as the sender.
            Send(new NetworkMessage { type = type, id = id, senderID = actor, targetActor = actor, payload = payload },
                new RaiseEventOptions { TargetActors = new[] { actor } });
        }

        private static void Send(NetworkMessage message, RaiseEventOptions options)
        {
            // Sent reliable, so Photon resends a lost event instead of dropping it.
            PhotonNetwork.RaiseEvent(EVENT_CODE, JsonConvert.SerializeObject(message), options, SendOptions.SendReliable);
        }

        public static void OnEvent(EventData photonEvent)
        {
            // This handler receives every Photon event, so events with other codes are left alone.
            if (photonEvent.Code != EVENT_CODE)
            {
                return;
            }
            NetworkMessage message = JsonConvert.DeserializeObject<NetworkMessage>((string)photonEvent.CustomData);

            if (message.type == "response")
            {
                Action<CrowdResponse.Status> responder;
                lock (responders)
                {
                    // A response completes its effect once
                    if (responders.TryGetValue(message.id, out responder))
                    {
                        responders.Remove(message.id);
                    }
                }
                // Invoked after the lock is released, so the responder's work never runs while
                // responders is locked. An unknown or already answered id gives a null responder,
                // and nothing happens.
                responder?.Invoke((CrowdResponse.Status)Convert.ToInt32(message.payload["status"]));
                return;
            }
            // Responses and CC_ACTIVATE are handled on every client; everything past the host
            // check below runs only on the master client.
            if (message.type == "CC_ACTIVATE")
            {
                CrowdControlMod.modActivated = true;
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (message.type == "CC_CONNECT")
            {
                // Effects run only for a mod of the host's own version
                if (Convert.ToString(message.payload["version"]) == CrowdControlMod.modVersion)
                {
                    // Replies to the requesting actor under the same id. A version mismatch gets
                    // no reply, so this message never sets that client's modActivated.
                    SendToPlayer("CC_ACTIVATE", message.id, message.senderID, null);
                }
            }
            else if (triggers.TryGetValue(message.type, out Action<NetworkMessage> trigger))
            {
                // Message types with no entry in triggers are ignored.
                trigger(message);
            }
        }
    }
}
