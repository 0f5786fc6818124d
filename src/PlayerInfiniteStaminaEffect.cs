/*
 * Grants infinite stamina for a limited time. Execute first rejects the request while a KILL
 * effect runs, while there is no local Photon player, or while the same effect is already running.
 * It then confirms on the game thread that the PlayerController is present and active, and starts
 * a TimedThread of type INFINITE_STAMINA for the requested duration.
 */
using BepinControl;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerInfiniteStaminaEffect : BaseEffect
    {
        public PlayerInfiniteStaminaEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        public override CrowdResponse Execute()
        {
            // request.duration is in milliseconds and is truncated to whole seconds: 15000 gives
            // 15, 1500 gives 1; with no duration the effect lasts 30 seconds.
            int dur = 30;
            if(request.duration > 0)
            {
                dur = request.duration / 1000;
            }

            if (TimedThread.isRunning(TimedType.KILL))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Player is dead, unable to process effect.");
            }
            // A missing LocalPlayer maps to -1 and is treated the same as a dead player.
            if ((Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1) == -1)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Player is dead, unable to process effect.");
            }
            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
            {
                // An already running effect gives RETRY so it can be queued again once the current
                // one ends.
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");
            }

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var PC = MyBox.Singleton<PlayerController>.Instance;
                    if (PC != null && PC.gameObject.activeInHierarchy)
                    {
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception)
                {
                    tcs.TrySetResult(false);
                }
            });
            // Blocks until the queued action has run and set the result.
            if (!tcs.Task.Result)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Player is dead, unable to process effect.");
            }

            // The seconds value is converted back to milliseconds, so 1500 ms requested runs for
            // 1000 ms.
            Thread thread = new Thread(new TimedThread(request.GetReqID(), TimedType.INFINITE_STAMINA, dur * 1000).Run);
            thread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
