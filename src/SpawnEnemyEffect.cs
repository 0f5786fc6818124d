/*
 * Spawns a named enemy at a player for a request. Execute takes the enemy name from the request
 * code and rewrites compact names into the spaced forms used in prefab names. It sends a
 * "spawn_enemy" message with that name and waits up to SERVER_TIMEOUT for a status through a
 * responder. After the reply it rewrites the name again into a display name used only on screen.
 * When the spawnEnemyMsg setting is on, it shows three timed messages before returning. Trigger
 * handles the message by checking the target avatar and the Photon connection. It then queues a
 * search for the enemy setup whose first prefab name is "Enemy - " plus the name, spawns it at the
 * player and reports the outcome.
 */
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using static BepinControl.RPCCommands.MessageHandler;

namespace BepinControl.Effects;

public class SpawnEnemyEffect : BaseEffect
{
    public SpawnEnemyEffect(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    public static Dictionary<String, IEnumerable<GameObject>> EnemySpawnList = new Dictionary<String, IEnumerable<GameObject>>();

    public override CrowdResponse Execute()
    {
        CrowdResponse.Status status = CrowdResponse.Status.STATUS_SUCCESS;
        string msg = "";
        // Used only for the wording of the final message; the avatar lookup below is not given a
        // random flag.
        bool random = request.code.ToLowerInvariant().Contains("random_");

        
        int senderID = PhotonNetwork.LocalPlayer.ActorNumber;
        // The enemy is the second '_'-separated part of the code, so "spawn_SlowWalker" gives
        // "SlowWalker".
        string enemy = request.code.Split('_').Length > 1 ? request.code.Split('_')[1] : String.Empty;

        if (String.IsNullOrEmpty(enemy)) {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Invalid enemy name");
        }

        PlayerAvatar avatar = HelperUtils.FindPlayerAvatarByNumber(senderID, ignoreDead: true).Result;

        if (avatar == null)
        {
            return CreateResponse(
                CrowdResponse.Status.STATUS_FAILURE, 
                "Cannot Spawn Enemies when player is dead!");
        }

        PhotonView photonView = avatar.GetComponent<PhotonView>();
        int targetPlayerActorNum = photonView.Owner.ActorNumber;

        // These rewrites produce the spaced form that Trigger appends to "Enemy - ", so
        // "SlowWalker" becomes "Slow Walker". Names not listed are sent unchanged.
        if (enemy == "ValuableThrower") {
            enemy = "Valuable Thrower";
        }

        if (enemy == "SlowWalker") {
            enemy = "Slow Walker";
        }

        if (enemy == "SlowMouth") {
            enemy = "Slow Mouth";
        }

        if (enemy == "ThinMan") {
            enemy = "Thin Man";
        }

        if (enemy == "Birthdayboy") {
            enemy = "Birthday boy";
        }

        if (enemy == "HeadGrabber") {
            enemy = "Head Grabber";
        }

        if (enemy == "HeartHugger") {
            enemy = "Heart Hugger";
        }

        if (enemy == "BombThrower") {
            enemy = "Bomb Thrower";
        }

        try {
            var tcs = new TaskCompletionSource<CrowdResponse.Status>();
            AddResponder(request.GetReqID(), (status) => tcs.SetResult(status));

            // The message carries request.id, while the responder is registered under GetReqID().
            SendMessageToHost(
                    "spawn_enemy",
                    request.id,
                    senderID,
                    targetPlayerActorNum,
                    payload: new Dictionary<string, object>
                    {
                        { "enemy", enemy },
                    });

            // A timeout gives a retry status; otherwise the responder's status is used.
            status = tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT)
                ? tcs.Task.Result
                : CrowdResponse.Status.STATUS_RETRY;
                
            RemoveResponder(request.GetReqID());
        }
        catch(Exception) {
            RemoveResponder(request.GetReqID());
            status = CrowdResponse.Status.STATUS_FAILURE;
            msg = "Failed to spawn enemy.";
        }
        
        // From here the name is only for display, since the message has already been sent. Chained
        // cases pass through both blocks, so "ValuableThrower" is sent as "Valuable Thrower" and
        // shown as "Rugrat".
        if (enemy == "Duck") {
            enemy = "Apex Predator";
        }

        if (enemy == "Head") {
            enemy = "Headman";
        }

        if (enemy == "Runner") {
            enemy = "Reaper";
        }

        if (enemy == "Floater") {
            enemy = "Mentalist";
        }

        if (enemy == "Tumbler") {
            enemy = "Chef";
        }

        if (enemy == "Hunter") {
            enemy = "Huntsman";
        }

        if (enemy == "Beamer") {
            enemy = "Clown";
        }

        if (enemy == "Valuable Thrower") {
            enemy = "Rugrat";
        }

        if (enemy == "Slow Walker") {
            enemy = "Trudge";
        }

        if (enemy == "Slow Mouth") {
            enemy = "Spewer";
        }

        if (enemy == "Thin Man") {
            enemy = "Shadow Child";
        }

        if (enemy == "Peeper") {
            enemy = "Ceiling Eye";
        }

        if (enemy == "Banger") {
            enemy = "Bang";
        }

        if (status == CrowdResponse.Status.STATUS_SUCCESS)
        {
            if(CrowdControlMod.CrowdControlConfig.spawnEnemyMsg.Value){
                // This source is never completed, so each Wait on it simply blocks for its full
                // timeout, spacing out the three messages.
                var earlyTriggerTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    MissionUI.Instance?.MissionText(
                        "CC Enemy spawn incomming...", 
                        Color.green, 
                        Color.green, 
                        2);
                });

                // The wait is just over the 2 passed to the message above, so the next message
                // follows it. Execute does not return until both waits are done, about three
                // seconds in all.
                earlyTriggerTcs.Task.Wait(2005);

                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    MissionUI.Instance?.MissionText(
                        "CC You should run or hide.", 
                        Color.green, 
                        Color.green, 
                        1);
                });

                earlyTriggerTcs.Task.Wait(1005);

                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    // The player's name is added only when the code contained "random_".
                    MissionUI.Instance?.MissionText(
                        "CC Spawned " + enemy + (random ? " on " + photonView.Owner.NickName : ""), 
                        Color.green, 
                        Color.green, 
                        4);    
                });
            }
        }
        return CreateResponse(status, msg);
    }

    /// <summary>
    /// async void, so the caller cannot await it. Each failure path is turned into a response to
    /// the sender instead of an exception.
    /// </summary>
    public static async void Trigger(NetworkMessage message)
    {
        try
        {
            PlayerAvatar playerAvatar = await HelperUtils.FindPlayerAvatarByNumber(
                message.targetActor,
                ignoreDead: true
            );

            if (playerAvatar == null)
            {
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE
                );
                return;
            }

            // Checked after the avatar lookup; either failure gives a plain failure response with
            // no message.
            if (
                !PhotonNetwork.IsConnected
            )
            {
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE
                );
                return;
            }

            string enemy = Convert.ToString(message.payload["enemy"]);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    // "Slow Walker" is searched as "Enemy - Slow Walker". Only the first spawn
                    // object of each setup is compared.
                    string search = $"Enemy - {enemy}";
                    CrowdControlMod.mls.LogInfo($"spawning {enemy} : {search}");
                    var matchingEnemies = Enemies
                        .AllEnemies.Where(p => p.spawnObjects[0].PrefabName == search)
                        .ToList();

                    // Logs every known first prefab name, which shows what names a failed search
                    // could have matched.
                    foreach (EnemySetup enemySetup in Enemies.AllEnemies)
                    {
                        CrowdControlMod.mls.LogInfo($"entry {enemySetup.spawnObjects[0].PrefabName}");
                    }

                    if (matchingEnemies.Count == 0)
                    {
                        CrowdControlMod.mls.LogInfo("could not find enemy");
                        // Throwing here routes to the catch below, which sends the failure
                        // response.
                        throw new Exception();
                    }

                    CrowdControlMod.mls.LogInfo("calling spawnenemy");
                    // The first match is spawned at the player's current position and rotation.
                    Enemies.SpawnEnemy(
                        matchingEnemies[0],
                        playerAvatar.transform.position,
                        playerAvatar.transform.rotation
                    );

                    // The response is sent from inside the queued action, after the spawn call
                    // returns.
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_SUCCESS
                    );
                }
                catch (Exception)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE
                    );
                }
            });
        }
        catch (Exception)
        {
            RPCCommands.MessageHandler.SendResponse(
                message.id,
                message.senderID,
                CrowdResponse.Status.STATUS_FAILURE
            );
        }
    }
}
