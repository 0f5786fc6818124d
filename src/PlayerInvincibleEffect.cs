/*
 * Makes the local player invincible for a limited time by starting a TimedThread of type
 * INVINCIBLE. Other effects check this type, such as PlayerHurtEffect's self-damage. The request
 * is refused while KILL runs or no local Photon player exists. It is retried while invincibility
 * is already active. It starts only after a queued game-thread check finds an active
 * PlayerController.
 */
using BepinControl;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerInvincibleEffect : BaseEffect
    {
        public PlayerInvincibleEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        public override CrowdResponse Execute()
        {
            // Duration is given in milliseconds and kept as whole seconds, defaulting to 30; 2500
            // becomes 2.
            int dur = 30;
            if(request.duration > 0)
            {
                dur = request.duration / 1000;
            }

            if (TimedThread.isRunning(TimedType.KILL))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot make player invincible when they are dead.");
            }
            // A null LocalPlayer falls back to -1 and is reported as dead.
            if ((Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1) == -1)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot make player invincible when they are dead.");
            }
            if (TimedThread.isRunning(TimedType.INVINCIBLE))
            {
                // RETRY rather than failure lets the request be tried again once the running
                // invincibility ends.
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");
            }

            // The queued action completes this with false on any exception, so Result below cannot
            // wait on a never-set task.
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
            if (!tcs.Task.Result)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot make player invincible when they are dead.");
            }

            // The timed thread receives dur * 1000, the truncated duration back in milliseconds,
            // and the response reports the same length.
            Thread thread = new Thread(new TimedThread(request.GetReqID(), TimedType.INVINCIBLE, dur * 1000).Run);
            thread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
