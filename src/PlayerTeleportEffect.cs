/*
 * Teleports a player to another player's position or to a random extraction point, by sending a
 * request to the host and waiting for its answer. Each Execute runs on the requesting side. It
 * resolves the local avatar and the actor number that owns its PhotonView, and works out a
 * destination. It then registers a responder under the request id and sends a "player_teleport"
 * message. Last, it blocks for up to SERVER_TIMEOUT for the status that the responder delivers.
 * Trigger is the receiving side of such a message: it locates the target avatar, queues the move
 * on the ActionQueue, and replies with success or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine; 
using MyBox;
using static CrowdControlMod;
using ManualLogSource = BepInEx.Logging.ManualLogSource;

namespace BepinControl.Effects
{
    /// <summary>
    /// Moves the resolved source player to the current position of an avatar picked by
    /// FindRandomAvatar.
    /// </summary>
    public class PlayerTeleportEffect : BaseEffect
    {
        public PlayerTeleportEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        /// <summary>
        /// Replies to message.id and message.senderID exactly once on each path: failure if no
        /// avatar is found or an exception escapes, otherwise the result that the queued action
        /// reports.
        /// </summary>
        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                int targetActorNumber = message.targetActor;
                // The payload position must be an object with x, y and z; a missing or non-numeric
                // coordinate throws and ends in the outer catch, which replies with failure.
                var pos = (JObject)message.payload["position"];
                Vector3 position = new Vector3((float)pos["x"], (float)pos["y"], (float)pos["z"]);

                // RunContinuationsAsynchronously stops the code after the await below, including
                // SendResponse, from running inline inside the queued action when TrySetResult is
                // called.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Resolve target PlayerAvatar
                PlayerAvatar targetAvatar = await HelperUtils.FindPlayerAvatarByNumber(targetActorNumber, false, false);
                if (targetAvatar == null)
                {
                    RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "Player could not be teleported.");
                    return;
                }

                // Check if target avatar is dead/disabled
                var isDisabledField = typeof(PlayerAvatar).GetField("isDisabled", BindingFlags.NonPublic | BindingFlags.Instance);
                bool isDead = isDisabledField != null && (bool)isDisabledField.GetValue(targetAvatar);

                var deathHead = targetAvatar.playerDeathHead;

                // Move PhysGrab first (if applicable), then spawn — both through ActionQueue for main-thread safety.
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        // For a dead player, the death head's PhysGrabObject is moved to the
                        // destination first, with the avatar's rotation, and Spawn follows.
                        if (isDead && deathHead != null)
                        {
                            var phys = deathHead.GetComponent<PhysGrabObject>();
                            if (phys != null)
                            {
                                phys.Teleport(position, targetAvatar.transform.rotation);
                            }
                        }

                        targetAvatar.Spawn(position, targetAvatar.transform.rotation);
                        // Either branch of this try sets the result, so the awaiting code gets
                        // true on success and false after a logged exception.
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError($"Error reviving player: {ex}");
                        tcs.TrySetResult(false);
                    }
                });


                bool success = await tcs.Task;
                RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE);
            }
            catch (Exception ex)
            {
                CrowdControlMod.mls.LogInfo($"Failed to revive player: {ex}");
                RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
            }
        }

        /// <summary>
        /// Blocks the calling thread on .Result and Wait, and returns STATUS_RETRY when the host
        /// does not answer within SERVER_TIMEOUT.
        /// </summary>
        public override CrowdResponse Execute()
        {
            // A request code containing "random", in any case, is passed as the third argument to
            // FindPlayerAvatarByNumber and also decides whether the on-screen message is shown.
            var isRandom =  request.code.ToLowerInvariant().Contains("random");
            var localActorNumber =  PhotonNetwork.LocalPlayer.ActorNumber;
            var sourceAvatar =  HelperUtils.FindPlayerAvatarByNumber(localActorNumber, false, isRandom).Result;
            if (sourceAvatar == null)
            {
                // Local player not found, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            var photonSourceView = sourceAvatar.GetComponent<PhotonView>();
            if (photonSourceView == null)
            {
                // Player does not have a PhotonView, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            // This owner's actor number is sent as the target actor and passed to
            // FindRandomAvatar, rather than localActorNumber.
            var photonSource = photonSourceView.Owner.ActorNumber;
            
            var targetAvatar = HelperUtils.FindRandomAvatar(photonSource).Result;
            if (targetAvatar == null)
            {
                // Target player not found, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            var photonViewTarget = targetAvatar.GetComponent<PhotonView>();
            if (photonViewTarget == null)
            {
                // Player does not have a PhotonView, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            // The destination is captured now; if the target moves before the host acts, the
            // source still lands at this old spot.
            var pos = targetAvatar.transform.position;

            var tcs = new TaskCompletionSource<CrowdResponse.Status>();

            // The responder is registered before the message is sent, so that a quick reply still
            // finds it.
            RPCCommands.MessageHandler.AddResponder(request.id, (status) =>
            {
                tcs.SetResult(status);
            });

            try
            {
                // Arguments are message type, request id, sender actor, target actor and payload;
                // the anonymous position object has the x, y and z keys that Trigger reads.
                RPCCommands.MessageHandler.SendMessageToHost("player_teleport", request.id, localActorNumber,
                    photonSource,
                    new Dictionary<string, object>
                    {
                        { "position", new { x = pos.x, y = pos.y, z = pos.z } }
                    });


                // On timeout the responder is removed, so that a late reply for this id is not
                // delivered, and RETRY asks for the effect to be tried again.
                bool responded = tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT);
                if (!responded)
                {
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }

                var status = tcs.Task.Result;
                
                if (status == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    // The announcement is queued for the main thread and shown only for random
                    // requests; the owner nicknames are captured by the closure.
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        var missionUI = MissionUI.Instance;
                        if (isRandom)
                        {
                            missionUI?.MissionText($"CC Teleported {photonSourceView.Owner.NickName} to {photonViewTarget.Owner.NickName}!", Color.red, Color.red, 1f);
                        }
                    });
                }

                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(status);
            }
            catch (Exception)
            {
                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to heal player");
            }
        }

    }
    /// <summary>
    /// Same request flow as PlayerTeleportEffect, but the destination is a random extraction point
    /// rather than another avatar.
    /// </summary>
    public class PlayerTeleportToExtractionEffect : BaseEffect
    {
        public PlayerTeleportToExtractionEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            var isRandom = request.code.ToLowerInvariant().Contains("random");
            var localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            var sourceAvatar = HelperUtils.FindPlayerAvatarByNumber(localActorNumber, false, isRandom).Result;
            if (sourceAvatar == null)
            {
                // Local player not found, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            var photonSourceView = sourceAvatar.GetComponent<PhotonView>();
            if (photonSourceView == null)
            {
                // Player does not have a PhotonView, fail
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be teleported.");
            }
            var photonSource = photonSourceView.Owner.ActorNumber;
            var tcs = new TaskCompletionSource<CrowdResponse.Status>();

            RPCCommands.MessageHandler.AddResponder(request.id, (status) =>
            {
                tcs.SetResult(status);
            });

            try
            {
                // The extraction point is looked up after the responder is registered, so this
                // failure path has to remove the responder itself.
                var extractionPoint = HelperUtils.FindRandomExtractionPoint().Result;
                if (extractionPoint == null)
                {
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "No Extraction Points found.");
                }
                var pos = extractionPoint.transform.position;
                // Raises the destination 5 units above the point; an extraction point at y = 0
                // sends the player to y = 5.
                pos.y += 5.0f;
                
                RPCCommands.MessageHandler.SendMessageToHost("player_teleport", request.id, localActorNumber,
                    photonSource,
                    new Dictionary<string, object>
                    {
                        { "position", new { x = pos.x, y = pos.y, z = pos.z } }
                    });
                
                
                bool responded = tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT);
                if (!responded)
                {
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }

                var status = tcs.Task.Result;
                
                if (status == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        var missionUI = MissionUI.Instance;
                        if (isRandom)
                        {
                            missionUI?.MissionText($"CC Teleported {photonSourceView.Owner.NickName} to Extractor!", Color.red, Color.red, 1f);                        
                        }
                    });
                }

                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(status);
            }
            catch (Exception)
            {
                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to heal player");
            }
        }

    }
}
