/*
 * Speeds up the local player for a limited time. It is refused while SLOW, SPEED or DISABLE_INPUT
 * timed effects run. Otherwise it applies PlayerController.OverrideSpeed on the game thread and
 * blocks for the result. In multiplayer it asks the host to raise the caller's voice pitch for the
 * same duration. Finally it starts a SPEED TimedThread so later requests see the effect as
 * running.
 */
using BepinControl;
using BepinControl.RPCCommands;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerSpeedEffect : BaseEffect
    {
        public PlayerSpeedEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        public override CrowdResponse Execute()
        {
            // Duration arrives in milliseconds and is cut to whole seconds, 30 by default; 20000
            // becomes 20.
            int dur = 30;
            if(request.duration > 0)
            {
                dur = request.duration / 1000;
            }
            // SPEED cannot overlap with SLOW or DISABLE_INPUT, and a second SPEED is refused
            // outright rather than retried.
            if (TimedThread.isRunning(TimedType.SLOW))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Increase Speed while Decrease Speed is active.");
            }
            if (TimedThread.isRunning(TimedType.SPEED))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, $"Increse Player Speed is already active.");
            }
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, $"Cannot Increase Speed while Disable Input is active.");
            }

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A missing LocalPlayer gives -1, which is only used as the sender and target of the
            // voice message.
            int callerActor = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var PC = MyBox.Singleton<PlayerController>.Instance;
                    if (PC != null && PC.gameObject.activeInHierarchy)
                    {
                        // OverrideSpeed receives the factor 2.5 and the duration in seconds, so
                        // the game side times the speed change itself.
                        PC.OverrideSpeed(2.5f, dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error OverrideSpeed: {e}");
                    tcs.TrySetResult(false);
                }
            });
            // Blocks until the queued action has reported whether the speed override was applied;
            // an absent or inactive controller fails the request.
            if (!tcs.Task.Result)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            }

            // The voice message goes out only when there is more than one player. It uses request
            // id 0 and no responder, so no reply is awaited, and a send error is logged without
            // failing the effect.
            if(ControlClient.playerCount > 1)
            {
                try
                {
                    MessageHandler.SendMessageToHost("override_voice", 0, callerActor, callerActor, new Dictionary<string, object> { { "pitch", "high" }, { "duration", dur } });
                } catch (Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error sending message to host: {e}");
                }
            }

            // The SPEED thread runs for dur * 1000 ms, matching the length passed to OverrideSpeed
            // and to the voice message.
            Thread thread = new Thread(new TimedThread(request.GetReqID(), TimedType.SPEED, dur * 1000).Run);
            thread.Start();
            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    }
}
