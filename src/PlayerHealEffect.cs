/*
 * Heals a player over the network. Execute runs on the requesting client: it picks a target avatar
 * and sends a "player_heal" message to the host. Trigger handles that message, applies the heal
 * and answers with a status. The two sides meet through MessageHandler: Execute registers a
 * responder under request.id before sending, then blocks until Trigger's SendResponse completes it
 * or the server timeout passes. Both sides run game-object work through
 * CrowdControlMod.ActionQueue and read the outcome from a TaskCompletionSource.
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
    public class PlayerHealEffect : BaseEffect
    {
        public PlayerHealEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        /// <summary>
        /// Answers the sender once per message: success if the heal was applied, otherwise failure,
        /// with a reason only when the target was already full. The outer catch covers errors
        /// outside the inner block, such as a missing "amount" key, and falls back to id and sender
        /// 0 if message is null.
        /// </summary>
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            try
            {
                // The amount arrives as an object; Execute sends 100f, which Convert.ToInt32 turns
                // into 100.
                int amount = Convert.ToInt32(message.payload["amount"]);
                var targetActor = message.targetActor;
                // RunContinuationsAsynchronously stops the code after await tcs.Task from running
                // inline inside the queued action's TrySetResult call.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                string responseMessage = "";
                try
                {
                    var playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                    if (playerHealth != null)
                    {
                        CrowdControlMod.ActionQueue.Enqueue(() =>
                        {
                            // health and maxHealth are non-public instance fields, read by
                            // reflection inside the queued action so the check and the heal see
                            // the same state.
                            int health = ((int)(typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            int maxHealth = ((int)(typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            // Only a player at exactly maxHealth is refused; one at 40 of 100, for
                            // example, gets HealOther(100, true).
                            if (maxHealth != health)
                            {
                                playerHealth.HealOther(amount, true); 
                                tcs.TrySetResult(true);
                            }
                            else
                            {
                                responseMessage = ("Player is already at full health.");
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
                    CrowdControlMod.mls.LogError($"PlayerHealEffect error: {ex}");
                }
                // Reached when no PlayerHealth matched targetActor or the lookup threw, so the
                // sender still gets an answer before its timeout.
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "");
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError("Player Heal error: " + e.Message + "\n" + e.StackTrace);
                MessageHandler.SendResponse(message?.id ?? 0, message?.senderID ?? 0, CrowdResponse.Status.STATUS_FAILURE, "");
            }
        }

        /// <summary>
        /// The target is the caller's own avatar, or a random one when the effect code contains
        /// "random", with dead players skipped; both the lookup and the host reply are awaited by
        /// blocking.
        /// </summary>
        public override CrowdResponse Execute()
        {
            bool random = request.code.ToLowerInvariant().Contains("random");
            int callerActor = PhotonNetwork.LocalPlayer.ActorNumber;
            var targetPlayer = HelperUtils.FindPlayerAvatarByNumber(callerActor, ignoreDead: true, returnRandom: random).Result;
            if (targetPlayer == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be healed.");
            PhotonView photonView = targetPlayer.GetComponent<PhotonView>();
            if (photonView == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be healed.");
            var targetActor = photonView.Owner.ActorNumber;
            var tcs = new TaskCompletionSource<CrowdResponse.Status>();
            // Registered before sending so that an early reply finds it; every exit path below
            // removes it.
            MessageHandler.AddResponder(request.id, (status) => { tcs.SetResult(status); });
            try
            {
                MessageHandler.SendMessageToHost("player_heal", request.id, callerActor, targetActor, new Dictionary<string, object> { { "amount", 100f } });
                // No reply within SERVER_TIMEOUT gives STATUS_RETRY rather than failure.
                if (!tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY, "");
                }
                var result = tcs.Task.Result;
                if (result == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    // The notice is queued only after the host reports success: the target's
                    // nickname for random heals, a short green line for self-heals.
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        if (random){
                            MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                            if (missionUI != null)
                            {
                                missionUI.MissionText("CC Healed " + photonView.Owner.NickName + "!", Color.red, Color.red, 1.0f);
                            }
                        }
                        else
                        {
                            MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                            missionUI?.MissionText("CC Healed", Color.green, Color.green, 1.0f);
                        }

                    });
                }
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(result, "");
            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to heal player");
            }
        }
    }
}
