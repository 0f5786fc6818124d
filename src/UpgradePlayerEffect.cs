/*
 * Grants one level of a named player upgrade. Execute runs on the requesting client: it picks a
 * target avatar, reads the upgrade key from the effect code, sends "upgrade_player" to the host
 * with that key and the target's actor number, waits for a status and on success queues a notice.
 * Trigger handles the network message: it finds the target avatar, reads its steamID field by
 * reflection, and in a queued action calls the matching PunManager upgrade method with an amount
 * of 1, then answers the sender.
 */
using BepinControl.RPCCommands;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace BepinControl.Effects
{
    public class UpgradePlayerEffect : BaseEffect
    {
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            try
            {
                // Reads the upgrade name that Execute puts under the "upgrade" key; it is
                // lowercased later before the lookup.
                string upgradeType = Convert.ToString(message.payload["upgrade"]);
                PlayerAvatar avatar = await HelperUtils.FindPlayerAvatarByNumber(message.targetActor);
                if (avatar == null)
                {
                    MessageHandler.SendResponse(message.id, message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE, "");
                    return;
                }

                // steamID is read by reflection over public and non-public instance fields; a
                // missing field or a null value fails the request with an empty message.
                FieldInfo field = typeof(PlayerAvatar).GetField("steamID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (field == null)
                {
                    MessageHandler.SendResponse(message.id, message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE, "");
                    return;
                }

                var steamIDValue = field.GetValue(avatar);
                if (steamIDValue == null)
                {
                    MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "");
                    return;
                }

                // This string identifies the player to every PunManager upgrade call below.
                string steamID = steamIDValue.ToString();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        var punManager = MyBox.Singleton<PunManager>.Instance;
                        // Built inside the action so each lambda uses the PunManager instance
                        // fetched on that run; a null manager only throws when an entry is
                        // invoked, and the catch turns that into a failure.
                        var upgradeActions = new Dictionary<string, Action>
                        {
                            { "energy", () => punManager.UpgradePlayerEnergy(steamID, 1) },
                            { "health", () => punManager.UpgradePlayerHealth(steamID, 1) },
                            { "map", () => punManager.UpgradeMapPlayerCount(steamID, 1) },
                            { "jump", () => punManager.UpgradePlayerExtraJump(steamID, 1) },
                            { "grabrange", () => punManager.UpgradePlayerGrabRange(steamID, 1) },
                            { "grabstrength", () => punManager.UpgradePlayerGrabStrength(steamID, 1) },
                            { "sprint", () => punManager.UpgradePlayerSprintSpeed(steamID, 1) },
                            { "throw", () => punManager.UpgradePlayerThrowStrength(steamID, 1) },
                            { "tumble", () => punManager.UpgradePlayerTumbleLaunch(steamID, 1) }
                        };
                        // Lowercased before lookup, so "Health" and "health" pick the same entry;
                        // an unknown name is logged and fails.
                        if (upgradeActions.TryGetValue(upgradeType.ToLower(), out var action))
                        {
                            action();
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            CrowdControlMod.mls.LogError($"Unknown upgrade type: {upgradeType}");
                            tcs.TrySetResult(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError($"Error applying upgrade: {ex.Message}");
                        tcs.TrySetResult(false);
                    }
                });

                // Awaits the queued action; every path inside it sets the result.
                bool success = await tcs.Task;
                MessageHandler.SendResponse(
                    message.id, message.senderID,
                    success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "");
            }
            catch (Exception ex)
            {
                // Covers lookup and reflection failures before queueing and replies with an empty
                // message.
                CrowdControlMod.mls.LogError($"Player upgrade error: {ex.Message}");
                MessageHandler.SendResponse(
                    message.id, message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE, "");
            }
        }

        public UpgradePlayerEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            // Any code containing "random" sets the flag; it is passed to the avatar lookup and
            // adds the target's nickname to the notice.
            bool isRandom = request.code.ToLowerInvariant().Contains("random");
            int localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // .Result blocks until the async lookup finishes; a null avatar or one without a
            // PhotonView fails the request.
            PlayerAvatar targetPlayer = HelperUtils.FindPlayerAvatarByNumber(localActorNumber, true, isRandom).Result;
            if (targetPlayer == null) return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be upgraded.");
            PhotonView view = targetPlayer.GetComponent<PhotonView>();
            if (view == null) return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is unable to be upgraded.");

            // The key is the second underscore-separated segment: "upgrade_sprint" gives "sprint",
            // shown as "Sprint Speed"; later segments are ignored, and a code with no underscore
            // yields an empty key and fails.
            string[] parts = request.code.Split('_');
            string code = parts.Length > 1 ? parts[1] : string.Empty;
            if (string.IsNullOrEmpty(code)) return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid upgrade type");
            // The target actor is the owner of the chosen avatar's view, which can differ from the
            // local actor; the local number is still sent as the first actor argument.
            int targetActor = view.Owner.ActorNumber;
            var upgradeTypes = new Dictionary<string, string>
            {
                { "energy", "Energy" },
                { "health", "Health" },
                { "map", "Map Power" },
                { "jump", "Jumps" },
                { "grabrange", "Pick-up Range" },
                { "grabstrength", "Strength" },
                { "sprint", "Sprint Speed" },
                { "throw", "Throw Power" },
                { "tumble", "Tumble Distance" }
            };
            // This lookup is case-sensitive, unlike the lowercased lookup in Trigger; only the
            // nine listed keys pass.
            if (!upgradeTypes.TryGetValue(code, out string upgrade)) return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid upgrade type");

            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // Registered before the send so an immediate reply is not missed.
                MessageHandler.AddResponder(request.id, status => tcs.SetResult(status));
                MessageHandler.SendMessageToHost("upgrade_player", request.id, localActorNumber, targetActor,
                    payload: new Dictionary<string, object> { { "upgrade", code } }
                );
                // Blocks for up to SERVER_TIMEOUT; a timeout answers RETRY, and the responder is
                // removed on each exit path.
                if (tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    var status = tcs.Task.Result;
                    MessageHandler.RemoveResponder(request.id);
                    // Only success queues the notice, such as "CC Upgraded Jumps"; for a random
                    // target the text adds " on " and the owner's nickname.
                    if (status == CrowdResponse.Status.STATUS_SUCCESS)
                        CrowdControlMod.ActionQueue.Enqueue(() => MyBox.Singleton<MissionUI>.Instance?
                                .MissionText($"CC Upgraded {upgrade}{(isRandom ? $" on {view.Owner.NickName}!" : "")}",
                                    Color.green, Color.green));
                    return CreateResponse(status);
                }

                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to update haul goal.");
            }
        }
    }
}
