/*
 * Applies a timed anti-gravity effect to the local player. Execute rejects the request while
 * anti-gravity or disable-input timers are running, queues the PlayerController call on
 * CrowdControlMod.ActionQueue, blocks until that action reports, and on success starts an
 * ANTI_GRAVITY TimedThread whose running state makes later requests fail.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerAntiGravityEffect : BaseEffect
    {
        public PlayerAntiGravityEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;
            if (request.duration > 0)
            {
                // Request duration is in milliseconds and is converted with integer division:
                // 15000 gives 15 seconds, 1500 gives 1; with no duration the effect lasts 30
                // seconds.
                dur = request.duration / 1000;
            }
            if (TimedThread.isRunning(TimedType.ANTI_GRAVITY))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Anti-Gravity is already active.");
            }
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE,
                    "Cannot enable Anti-Gravity while Disable Input is active.");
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
                        playerController.AntiGravity(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error ANTI_GRAVITY: {ex}");
                    tcs.TrySetResult(false);
                }
            });
            // Result blocks this thread until the queued action has run; a missing or inactive
            // controller or an exception fails the request with no message.
            if (!tcs.Task.Result)
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            // The timer starts only after the effect was applied, and it and the response use dur
            // * 1000, so a 1500 ms request is reported as 1000.
            var gravityThread = new Thread(new TimedThread(request.GetReqID(), TimedType.ANTI_GRAVITY, dur * 1000).Run);
            gravityThread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
