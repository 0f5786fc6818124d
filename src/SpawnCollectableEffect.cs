/*
 * Spawns a named item or valuable in front of a player on request. Execute runs on the requesting
 * client: it parses the item from the effect code, picks the target avatar, registers a responder,
 * sends spawn_collectable to the host and waits for the answer. On the host, MessageHandler calls
 * Trigger. Trigger finds the living target, runs SpawnCollectable on the main thread through
 * ActionQueue, and sends back the outcome.
 */
using Photon.Pun;
using System;
using System.Threading.Tasks;
using static BepinControl.RPCCommands.MessageHandler;
using System.Linq;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace BepinControl.Effects;

public class SpawnCollectableEffect : BaseEffect
{
    public SpawnCollectableEffect(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    /// <summary>
    /// Host side, and only a living target is accepted. Every path sends exactly one response to
    /// the sender.
    /// </summary>
    public static async Task Trigger(NetworkMessage message)
    {
        try
        {
            // Converted rather than cast, because the payload values come from JSON.
            string item = Convert.ToString(message.payload["item"]);
            bool activate = Convert.ToBoolean(message.payload["activate"]);

            // Applies the same filter as the sender, so a dead target gives null here.
            PlayerAvatar playerAvatar = await HelperUtils.FindPlayerAvatarByNumber(message.targetActor, ignoreDead: true);

            if (playerAvatar == null)
            {
                SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "Unable to find player.");
                return;
            }

            // The spawn must run on the main thread; this task carries its success back to this
            // method.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    tcs.TrySetResult(SpawnCollectable(item, activate, playerAvatar.transform));
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogInfo($"Failed to spawn item: {ex}");
                    // A spawn that throws is logged, then reported as a failure with the
                    // unknown-item message.
                    tcs.TrySetResult(false);
                }
            });

            var success = await tcs.Task;
            SendResponse(
                message.id,
                message.senderID,
                success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE,
                success ? "" : "Unknown item " + item);
        }
        catch (Exception ex)
        {
            CrowdControlMod.mls.LogInfo($"Failed to process spawn data: {ex}");
            // Reached when the payload lacks item or activate, or a value cannot be converted. The
            // sender still gets its one answer.
            SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
        }
    }

    public override CrowdResponse Execute()
    {
        CrowdResponse.Status status;
        string msg = "";
        // The name after the first '_', for example "spawncollectable_ItemCartSmall" gives
        // "ItemCartSmall".
        string item = request.code.Split('_').Length > 1 ? request.code.Split('_')[1] : String.Empty;

        if (String.IsNullOrEmpty(item)) {
            return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid item code");
        }

        // "random" matches in any letter case, while "ActivatedItem" must match exactly.
        bool random = request.code.ToLowerInvariant().Contains("random");
        bool activate = request.code.Contains("ActivatedItem");
        int senderID = PhotonNetwork.LocalPlayer.ActorNumber;
        // Blocks this thread until Update on the main thread runs the lookup. With random set, any
        // living player may be chosen and senderID is not matched.
        PlayerAvatar avatar = HelperUtils.FindPlayerAvatarByNumber(senderID, ignoreDead: true, returnRandom: random).Result;
        PhotonView photonView = avatar?.GetComponent<PhotonView>();

        // Null both when no living avatar matches and when the avatar has no PhotonView.
        if (photonView == null)
        {
            return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Cannot Spawn Items when player is dead!");
        }

        try {
            var tcs = new TaskCompletionSource<CrowdResponse.Status>();
            // Registered before sending, so an answer that arrives at once still finds its
            // responder.
            AddResponder(request.GetReqID(), (status) => tcs.SetResult(status));

            SendMessageToHost(
                    "spawn_collectable",
                    request.GetReqID(),
                    senderID,
                    photonView.Owner.ActorNumber,
                    payload: new Dictionary<string, object>
                    {
                        { "item", item },
                        { "activate", activate },
                    });

            // A timeout becomes RETRY rather than FAILURE.
            status = tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT)
                ? tcs.Task.Result
                : CrowdResponse.Status.STATUS_RETRY;

            // Also removed after a timeout, so a late answer finds no responder and is dropped.
            RemoveResponder(request.GetReqID());
        }
        catch(Exception) {
            RemoveResponder(request.GetReqID());
            status = CrowdResponse.Status.STATUS_FAILURE;
            msg = "Failed to spawn item";
        }

        if (status == CrowdResponse.Status.STATUS_SUCCESS) {
            // The banner is game UI, so it is queued for the main thread; this method returns
            // without waiting for it.
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                MissionUI.Instance?.MissionText(
                    "CC Spawned " + item + (random ? " on " + photonView.Owner.NickName : ""),
                    Color.green,
                    Color.green,
                    1);
            });
        }

        return CreateResponse(status, msg);
    }

    /// <summary>
    /// Names are compared without their spaces: "ItemCartSmall" is the item "Item Cart Small".
    /// An unknown name spawns nothing.
    /// </summary>
    private static bool SpawnCollectable(string item, bool activate, Transform player)
    {
        // One unit in front of the player along its facing.
        Vector3 spawnPosition = player.position + player.forward;
        GameObject spawned = null;

        // Only names starting with Item or Valuable are looked up; any other prefix leaves spawned
        // null and returns false.
        if (item.StartsWith("Item"))
        {
            Item found = Items.AllItems.FirstOrDefault(i => i.name.Replace(" ", "") == item);
            spawned = found == null ? null : Items.SpawnItem(found, spawnPosition, player.rotation);
        }
        else if (item.StartsWith("Valuable"))
        {
            GameObject found = Valuables.AllValuables.FirstOrDefault(v => v.name.Replace(" ", "") == item);
            spawned = found == null ? null : Valuables.SpawnValuable(found, spawnPosition, player.rotation);
        }

        if (spawned == null)
        {
            return false;
        }
        if (activate)
        {
            // A spawned object without an ItemToggle is left as it is and still counts as spawned.
            spawned.GetComponent<ItemToggle>()?.ToggleItem(true);
        }
        return true;
    }
}
