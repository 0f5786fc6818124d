/*
 * Spawns one of three custom valuables, Bread, Milk or Eggs, next to a player. Execute runs on the
 * requesting client. It checks that custom prefabs are loaded, takes the item from the request
 * code and picks the target avatar. It then sends a "spawn_custom" message with the item name and
 * waits up to SERVER_TIMEOUT for a status through a responder. Trigger handles that message by
 * finding the target avatar and queuing SpawnItem on CrowdControlMod.ActionQueue. It awaits the
 * result through a TaskCompletionSource and sends the status back to the sender. SpawnItem picks a
 * spot in front of or behind the player and instantiates the item as a Photon room object.
 */
using Photon.Pun;
using System;
using System.Threading.Tasks;
using static BepinControl.RPCCommands.MessageHandler;
using System.Linq;
using System.Collections.Generic;
using REPOLib.Modules;
using MyBox;
using UnityEngine;

namespace BepinControl.Effects;

public class SpawnCustomItemEffect : BaseEffect
{
    public SpawnCustomItemEffect(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    public static async Task Trigger(NetworkMessage message)
    {
        try
        {
            int targetActor = message.targetActor;
            string item = Convert.ToString(message.payload["item"]);

            // ignoreDead: true is passed to the lookup here, as Execute does.
            PlayerAvatar playerAvatar = await HelperUtils.FindPlayerAvatarByNumber(targetActor, ignoreDead: true);

            if (playerAvatar == null)
            {
                // A missing avatar is answered at once with failure, so the requester is not left
                // waiting until its timeout.
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE,
                    "Unable to find player."
                );
                return;
            }

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    // Position, facing and rotation are read when the queued action runs, not when
                    // the message arrived.
                    tcs.TrySetResult(SpawnItem(item, playerAvatar.transform.position, playerAvatar.transform.forward, playerAvatar.transform.rotation));
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogInfo($"Failed to spawn item: {ex}");
                    tcs.TrySetResult(false);
                }
            });

            var success = await tcs.Task;
            RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE);

        }
        catch (Exception ex)
        {
            CrowdControlMod.mls.LogInfo($"Failed to process spawn data: {ex}");
            RPCCommands.MessageHandler.SendResponse(
                message.id,
                message.senderID,
                CrowdResponse.Status.STATUS_FAILURE);
        }
    }

    public override CrowdResponse Execute()
    {
        CrowdResponse.Status status = CrowdResponse.Status.STATUS_SUCCESS;
        string msg = "";
        // This flag is checked first, so no message is sent while the custom prefabs are not
        // ready.
        if (!CrowdControlMod.customPrefabsInitialized) {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Unable to Spawn custom items. All players require the mod for this.");
        }

        // The item is the second '_'-separated part of the code, so "spawn_Milk" gives "Milk". A
        // code with no '_' gives an empty string and fails below. Case is kept, and it must match
        // SpawnItem's switch exactly.
        string item = request.code.Split('_').Length > 1 ? request.code.Split('_')[1] : String.Empty;

        if (String.IsNullOrEmpty(item)) {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Invalid item code");
        }

        // When the code mentions "random", the lookup is asked for a random avatar, and the target
        // actor below then comes from that avatar's owner.
        bool random = request.code.ToLowerInvariant().Contains("random");
        int senderID = PhotonNetwork.LocalPlayer.ActorNumber;
        PlayerAvatar avatar = HelperUtils.FindPlayerAvatarByNumber(senderID, ignoreDead: true, returnRandom: random).Result;

        if (avatar == null)
        {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Cannot Spawn Items when player is dead!");
        }

        PhotonView photonView = avatar.GetComponent<PhotonView>();

        if (photonView == null)
        {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Cannot Spawn Items when player is dead!");
        }

        // The owner of the avatar's PhotonView decides which player the message targets.
        int targetPlayerActorNum = photonView.Owner.ActorNumber;
        
        try {
            var tcs = new TaskCompletionSource<CrowdResponse.Status>();
            AddResponder(request.GetReqID(), (status) => tcs.SetResult(status));

            SendMessageToHost(
                    "spawn_custom",
                    request.GetReqID(),
                    senderID,
                    targetPlayerActorNum,
                    payload: new Dictionary<string, object>
                    {
                        { "item", item },
                    });

            // A timeout gives a retry status; a reply passes its own status through.
            status = tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT)
                ? tcs.Task.Result
                : CrowdResponse.Status.STATUS_RETRY;
                
            RemoveResponder(request.GetReqID());
        }
        catch(Exception) {
            RemoveResponder(request.GetReqID());
            status = CrowdResponse.Status.STATUS_FAILURE;
            msg = "Failed to spawn item";
        }

        if (status == CrowdResponse.Status.STATUS_SUCCESS) {
            // The banner is queued only on success, and it names the target player only for random
            // spawns.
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

    public static bool SpawnItem(string item, Vector3 playerPosition, Vector3 playerForward, Quaternion rotation)
    {
        bool success = false;
        try {
            // Looks 1.5 units ahead. If that ray hits something, the spot moves to 1 unit behind
            // the player instead, so a player facing a wall gets the item at their back.
            float dist = 1.0f;
            RaycastHit forwardHit;
            if (Physics.Raycast(playerPosition, playerForward, out forwardHit, dist + 0.5f))
            {
                dist = -1.0f;
            }

            Vector3 spawnPosition = playerPosition + (playerForward * dist);

            RaycastHit hit;
            // Snaps the spot onto the surface found by a ray cast down from 2 units above it, up
            // to 10 units long, then lifts it by 0.1. With no hit, the unsnapped point is used.
            if (Physics.Raycast(spawnPosition + Vector3.up * 2.0f, Vector3.down, out hit, 10.0f))
            {
                spawnPosition = hit.point + Vector3.up * 0.1f;
            }

            var itemRotation = Quaternion.identity;

            GameObject prefab = null;
            string spawnPath = "";
            // Matching is exact and case-sensitive. Any other name leaves prefab null, so the
            // GetComponent call below throws and the method returns false.
            switch (item)
            {
                case "Bread":
                    prefab = CrowdControlMod.breadPrefab;
                    spawnPath = "Valuables/Bread";
                    break;
                case "Milk":
                    prefab = CrowdControlMod.milkPrefab;
                    spawnPath = "Valuables/Milk";
                    break;
                case "Eggs":
                    prefab = CrowdControlMod.eggsPrefab;
                    spawnPath = "Valuables/Eggs";
                    break;
            }

            var valuable = prefab.GetComponent<ValuableObject>();

            // The item is created from its resource path with identity rotation; success only
            // means Photon returned an object.
            var valuableObject = PhotonNetwork.InstantiateRoomObject(
                spawnPath,
                spawnPosition,
                itemRotation
            );

            success = valuableObject != null;
        }
        catch (Exception ex)
        {
            CrowdControlMod.mls.LogInfo($"Failed to spawn item: {ex}");
        }

        return success;
    }
}
