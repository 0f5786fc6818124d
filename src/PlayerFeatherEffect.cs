/*
 * Applies a timed low-gravity effect through PlayerController.Feather to the local player: the
 * duration is turned into seconds, running timers are checked, the call is queued and waited on,
 * and on success a FEATHER TimedThread starts and a TimedResponse is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerFeatherEffect : BaseEffect
    {
        public PlayerFeatherEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;
            if (request.duration > 0)
            {
                // 20000 ms becomes 20 seconds; without a duration 30 is used.
                dur = request.duration / 1000;
            }

            if (TimedThread.isRunning(TimedType.FEATHER))
            {
                // Unlike the disable-input conflict below, an active feather timer is answered
                // with STATUS_RETRY rather than STATUS_FAILURE.
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "Low Gravity is already active.");
            }
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE,
                    "Cannot activate Low Gravity while Disabled Input is active.");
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
                        playerController.Feather(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error FEATHER: {ex}");
                    tcs.TrySetResult(false);
                }
            });
            // Blocks until the queued action reports; a missing or inactive controller or an
            // exception fails without a message.
            if (!tcs.Task.Result)
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            // The timer runs for dur * 1000 ms, the same value returned in the TimedResponse.
            var featherThread = new Thread(new TimedThread(request.GetReqID(), TimedType.FEATHER, dur * 1000).Run);
            featherThread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
