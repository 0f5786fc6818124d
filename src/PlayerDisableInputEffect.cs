/*
 * Disables the local player's input for a time. Execute refuses a second request while a
 * DISABLE_INPUT timer is running, applies InputDisable through a queued action, and starts the
 * timer only when that action succeeded. The anti-gravity, disable-crouch and feather effects
 * check this timer and refuse to start while it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerDisableInputEffect : BaseEffect
    {
        public PlayerDisableInputEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;
            if (request.duration > 0)
            {
                // Duration arrives in milliseconds: 45000 gives 45 seconds; a missing or zero
                // duration keeps 30.
                dur = request.duration / 1000;
            }
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Disable input is already active.");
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
                        playerController.InputDisable(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error DISABLE_INPUT: {ex}");
                    tcs.TrySetResult(false);
                }
            });
            // Blocks until the queued action reports; on false no timer is started and the failure
            // carries no message.
            if (!tcs.Task.Result)
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            var disableInputThread = new Thread(new TimedThread(request.GetReqID(), TimedType.DISABLE_INPUT, dur * 1000).Run);
            disableInputThread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
