/*
 * Disables crouching on the local player for a time. Execute refuses while a DISABLE_CROUCH or
 * DISABLE_INPUT timer is running, queues the PlayerController check and call on
 * CrowdControlMod.ActionQueue, blocks on its result, and on success starts a DISABLE_CROUCH
 * TimedThread and returns a TimedResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerDisableCrouchEffect : BaseEffect
    {
        public PlayerDisableCrouchEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;
            if (request.duration > 0)
            {
                // Milliseconds to whole seconds by integer division: 20000 becomes 20; without a
                // duration the default is 30 seconds.
                dur = request.duration / 1000;
            }
            if (TimedThread.isRunning(TimedType.DISABLE_CROUCH))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Disable Crouch is already enabled.");
            }
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE,
                    "Cannot disable Crouch when Disable Input is active.");
            }
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    PlayerController playerController = MyBox.Singleton<PlayerController>.Instance;
                    if (playerController != null
                        && playerController.gameObject.activeInHierarchy)
                    {
                        // A player who is crouching at that moment is left unchanged and the
                        // request fails instead of disabling crouch.
                        if (playerController.Crouching)
                        {
                            tcs.TrySetResult(false);
                        }
                        else
                        {
                            playerController.CrouchDisable(dur);
                            tcs.TrySetResult(true);
                        }
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error DISABLE_CROUCH: {ex}");
                    tcs.TrySetResult(false);
                }
            });
            // Blocks until the queued action sets a result; a false result, including from the
            // catch, returns failure with an empty message and starts no timer.
            if (!tcs.Task.Result)
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            // The running timer is what the isRunning check above sees, so a second request during
            // this window fails.
            var disableCrouchThread = new Thread(new TimedThread(request.GetReqID(), TimedType.DISABLE_CROUCH, dur * 1000).Run);
            disableCrouchThread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
