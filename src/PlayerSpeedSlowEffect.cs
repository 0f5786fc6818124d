/*
 * Slows the local player for a crowd-control request. It refuses while a speed, slow or
 * input-disable timer runs, queues the slowdown onto the mod's action queue, and waits for that
 * action to report success. Afterwards it may ask the host to lower this player's voice, then
 * starts a SLOW timer and returns a timed response.
 */
using System;
using System.Threading;
using BepInEx;
using MyBox;
using Photon.Pun;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BepinControl.Effects;

public class PlayerSpeedSlowEffect : BaseEffect
{
    public PlayerSpeedSlowEffect(ControlClient client, CrowdRequest request) : base(client, request)
    {
    }

    public override CrowdResponse Execute()
    {
        int duration = 30;
        // The request gives milliseconds; integer division turns them into whole seconds, so 4500
        // becomes 4 and anything under 1000 becomes 0, while zero or less keeps the 30-second
        // default.
        if (request.duration > 0) duration = request.duration / 1000;

        if (TimedThread.isRunning(TimedType.SPEED))
            return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Decrease Speed while Increase Speed is active.");

        if (TimedThread.isRunning(TimedType.SLOW))
            return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Decrease Player Speed is already active.");

        if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Decrease Speed while Disable Input is active.");

        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Falls back to -1 when there is no local Photon player.
        int localActorNumber = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

        // Blocks on the avatar lookup and discards the result.
        _ = HelperUtils.FindPlayerAvatarByNumber(localActorNumber, false, false).Result;

        CrowdControlMod.ActionQueue.Enqueue(() =>
        {
            try
            {
                PlayerController playerController = Singleton<PlayerController>.Instance;
                if (playerController != null && playerController.gameObject.activeInHierarchy)
                {
                    playerController.OverrideSpeed(0.5f, duration);
                    playerController.OverrideLookSpeed(0.5f, 2f, 1f, duration);
                    playerController.OverrideAnimationSpeed(0.2f, 1f, 2f, duration);
                    playerController.OverrideTimeScale(0.1f, duration);
                    tcs.TrySetResult(true);
                }
                else
                {
                    tcs.TrySetResult(false);
                }
            }
            catch (Exception ex)
            {
                CrowdControlMod.mls.LogError($"Error OverrideSpeed: {ex}"); 
                tcs.TrySetResult(false);
            }
        });

        // Blocks until the queued action sets the result; false covers both a missing or inactive
        // controller and a caught exception.
        if (!tcs.Task.Result)
        {
            return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
        }

        //override vocal pitch for other players if more than one player is in the lobby
        if (ControlClient.playerCount > 1)
        {
            try
            {
                var data = new Dictionary<string, object>
                {
                    { "pitch", "low" },
                    { "duration", duration }
                };

                // Sender and target are both the local actor, so the host lowers this player's
                // pitch for the same duration.
                RPCCommands.MessageHandler.SendMessageToHost("override_voice", 0, localActorNumber, localActorNumber, data);
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError($"Error sending message to host: {e}");
            }
        }

        // The timer takes milliseconds again, so 30 seconds becomes 30000; while it runs, a new
        // slow request fails at the SLOW check.
        new Thread(new TimedThread(request.GetReqID(), TimedType.SLOW, duration * 1000, null).Run).Start();
        return new TimedResponse(request.GetReqID(), duration * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
    }
}
