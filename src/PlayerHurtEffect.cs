/*
 * Damages a player over the network. Execute on the requesting client picks a target and sends
 * "player_hurt" with an amount of 25 to the host. Trigger, where that message is handled, applies
 * the damage and answers through MessageHandler.SendResponse. Execute waits on a responder
 * registered under request.id. Trigger waits on a TaskCompletionSource that the queued game-thread
 * action completes, so every path reports exactly one status back.
 */
using BepinControl;
using BepinControl.RPCCommands;
using ExitGames.Client.Photon;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;


namespace BepinControl.Effects
{
    public class PlayerHurtEffect : BaseEffect
    {
        public PlayerHurtEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        /// <summary>
        /// Replies with success only when HurtOther ran. A hit that would leave the target below 1
        /// health is refused with a message, and lookup or reflection errors produce a plain
        /// failure.
        /// </summary>
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            try
            {
                // Execute sends 25f, so amount is 25 here.
                int amount = Convert.ToInt32(message.payload["amount"]);
                var targetActor = message.targetActor;
                string responseMessage = "";
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                try
                {
                    var playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                    if (playerHealth != null)
                    {
                        CrowdControlMod.ActionQueue.Enqueue(() =>
                        {
                            try
                            {
                                int health = ((int)(typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                                // Damage is applied only if at least 1 health remains afterwards.
                                // With amount 25, health 26 leaves 1 and is hurt, while health 25
                                // leaves 0 and is refused; that threshold is what the response
                                // text states.
                                if (health - amount >= 1)
                                {
                                    // The hit is placed at the target's own transform position.
                                    playerHealth.HurtOther(amount, playerHealth.transform.position, false, -1);
                                    tcs.TrySetResult(true);
                                }
                                else
                                {
                                    responseMessage = ("Player requires at least 26 health.");
                                    tcs.TrySetResult(false);
                                }
                            }
                            catch (Exception e)
                            {
                                // Completing the task on error keeps the awaiting code below from
                                // waiting forever.
                                CrowdControlMod.mls.LogError($"Error healing player: {e}");
                                tcs.TrySetResult(false);
                            }
                        });
                        var success = await tcs.Task;
                        MessageHandler.SendResponse(message.id, message.senderID, (success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE), responseMessage);
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    CrowdControlMod.mls.LogError($"PlayerHurtEffect error: {ex}");
                }
                // Covers a missing PlayerHealth or a thrown lookup so the sender is not left
                // waiting for its timeout.
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "");
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError("Player Hurt error: " + e.Message + "\n" + e.StackTrace);
                MessageHandler.SendResponse(message?.id ?? 0, message?.senderID ?? 0, CrowdResponse.Status.STATUS_FAILURE, "");
            }
        }

        /// <summary>
        /// A random request can hit any living player. A non-random request targets the caller, and
        /// is refused up front while the caller's own INVINCIBLE timed effect runs.
        /// </summary>
        public override CrowdResponse Execute()
        {
            bool random = request.code.ToLowerInvariant().Contains("random");

            int callerActor = PhotonNetwork.LocalPlayer.ActorNumber;
            // The invincibility check applies only to self-targeting, since TimedThread state here
            // describes the local player, not a random target.
            if (!random && TimedThread.isRunning(TimedType.INVINCIBLE))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            }
            var targetPlayer = HelperUtils.FindPlayerAvatarByNumber(callerActor, ignoreDead: true, returnRandom: random).Result;
            if (targetPlayer == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be hurt.");
            PhotonView photonView = targetPlayer.GetComponent<PhotonView>();
            if (photonView == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be hurt.");
            var targetActor = photonView.Owner.ActorNumber;

            var tcs = new TaskCompletionSource<CrowdResponse.Status>();
            // The responder must exist before the message goes out; each exit below removes it so
            // request.id is not left mapped.
            MessageHandler.AddResponder(request.id, (status) => { tcs.SetResult(status); });

            try
            {
                MessageHandler.SendMessageToHost("player_hurt", request.id, callerActor, targetActor, new Dictionary<string, object> { { "amount", 25f } });
                // A host that does not reply within SERVER_TIMEOUT yields STATUS_RETRY so the
                // request can be sent again.
                if (!tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY, "");
                }
                var result = tcs.Task.Result;
                if (result == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    // The notice is shown only after a confirmed hit, naming the target when it
                    // was picked at random.
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        if (random){
                            MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                            if (missionUI != null)
                            {
                                missionUI.MissionText("CC Damage " + photonView.Owner.NickName + "!", Color.red, Color.red, 1.0f);
                            }
                        }
                        else
                        {
                        MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                        missionUI?.MissionText("CC Damage Taken", Color.red, Color.red, 1.0f);
                        }
                    });
                }
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(result, "");
            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to hurt player");
            }
        }
    }
}
