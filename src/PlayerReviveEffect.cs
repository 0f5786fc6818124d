/*
 * Revives a dead player over the network. Execute on the requesting client checks that the
 * target's PhotonView is inactive and sends "player_revive" to the host. Trigger, where that
 * message is handled, queues the revive and then two full heals on the game thread. Execute blocks
 * on a responder registered under request.id until the host answers or SERVER_TIMEOUT passes.
 * Trigger's reply reflects only whether Revive ran without throwing.
 */
using BepinControl.RPCCommands;
using System;
using System.Reflection;
using UnityEngine;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerReviveEffect : BaseEffect
    {
        public PlayerReviveEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        /// <summary>
        /// Looks up the target avatar with dead players included, queues the revive, and then
        /// queues two heals by maxHealth behind it. It reports success or failure once the revive
        /// action has completed the task.
        /// </summary>
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            try
            {
                var targetActor = message.targetActor;
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // ignoreDead: false lets the search return a dead avatar; no match at all is
                // reported as "Player is not dead."
                var deadPlayer = await HelperUtils.FindPlayerAvatarByNumber(targetActor, ignoreDead: false, returnRandom: false);
                if (deadPlayer == null)
                {
                    MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "Player is not dead.");
                    return;
                }
                // The revive goes onto the queue first, so the heal actions below are queued
                // behind it.
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        deadPlayer.Revive(true);
                        tcs.TrySetResult(true);
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError($"Error reviving player: {e}");
                        tcs.TrySetResult(false);
                    }
                });
                // The PlayerHealth lookup is awaited only after the revive is queued; a null
                // result makes both heal actions do nothing.
                var playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        if(playerHealth != null)
                        {
                            int health = ((int)(typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            int maxHealth = ((int)(typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            // Heals by the full maxHealth, which reaches full health from any
                            // value; errors are ignored and do not affect the reply.
                            playerHealth.HealOther(maxHealth, true);
                        }
                    }
                    catch (Exception)
                    {}
                });
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        if(playerHealth != null)
                        {
                            int health = ((int)(typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            int maxHealth = ((int)(typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance)).GetValue(playerHealth));
                            // A second full heal queued behind the first; it runs under the same
                            // null check and also ignores errors.
                            playerHealth.HealOther(maxHealth, true);
                        }
                    }
                    catch (Exception)
                    {}
                });
                // The reply waits only on the revive action's result; the heal actions never
                // complete this task.
                var success = await tcs.Task;
                MessageHandler.SendResponse(message.id, message.senderID, (success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE), "");
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogInfo($"Failed to revive player: {e}");
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "");
            }
        }

        /// <summary>
        /// Targets the caller, or a random player when the code contains "random", including dead
        /// ones. An enabled PhotonView is taken to mean the player is alive and is refused before
        /// anything is sent.
        /// </summary>
        public override CrowdResponse Execute()
        {
            bool random = request.code.ToLowerInvariant().Contains("random");

            int callerActor = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
            var targetPlayer = HelperUtils.FindPlayerAvatarByNumber(callerActor, ignoreDead: false, returnRandom: random).Result;
            if (targetPlayer == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to find player, are they alive?");
            Photon.Pun.PhotonView photonView = targetPlayer.GetComponent<Photon.Pun.PhotonView>();
            if (photonView == null)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to find player, are they alive?");
            // An active and enabled PhotonView counts as a living player.
            if (photonView.isActiveAndEnabled)
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is not dead. Cannot revive the living.");
            var targetActor = photonView.Owner.ActorNumber;

            var tcs = new System.Threading.Tasks.TaskCompletionSource<CrowdResponse.Status>();

            MessageHandler.AddResponder(request.id, (status) => { tcs.SetResult(status); });

            try
            {
                // Revive carries no payload, so null is sent.
                MessageHandler.SendMessageToHost("player_revive", request.id, callerActor, targetActor, null);

                // No host reply within SERVER_TIMEOUT gives STATUS_RETRY.
                if (!tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY, "");
                }
                var result = tcs.Task.Result;
                MessageHandler.RemoveResponder(request.id);
                // For random targets the queued notice names the revived player.
                if (random)
                {
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                        missionUI?.MissionText("CC Revived " + photonView.Owner.NickName, Color.green, Color.green, 1.0f);
                    });
                }
                return CreateResponse(result, "");

            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to revive player");
            }
        }
    }
}
