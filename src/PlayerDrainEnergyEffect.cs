/*
 * Sets the local player's energy to zero once. Execute refuses while an INFINITE_STAMINA timer
 * runs, queues the change on CrowdControlMod.ActionQueue, and blocks on the queued action's result
 * before building the response.
 */
using System;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerDrainEnergyEffect : BaseEffect
    {
        public PlayerDrainEnergyEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
            {
                return new(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE,
                    "Cannot drain energy while Infinite Energy is active.");
            }
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set by the queued action before it completes the task, and read only after Result
            // returns.
            string responseMessage = "";
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    PlayerController playerController = MyBox.Singleton<PlayerController>.Instance;
                    // Energy already at 0, a missing controller and an inactive player all take
                    // the else branch and report "Energy is already drained.".
                    if (playerController != null
                        && playerController.EnergyCurrent != 0f
                        && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.EnergyCurrent = 0f;
                        MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                        if (missionUI != null)
                        {
                            // Shows a red notice; a missing MissionUI skips it without failing the
                            // effect.
                            missionUI.MissionText("CC Energy Drained", UnityEngine.Color.red, UnityEngine.Color.red, 1f);
                        }
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        responseMessage = "Energy is already drained.";
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails the request with an empty message, since responseMessage
                    // is left empty on this path.
                    CrowdControlMod.mls.LogError($"Error Drained Energy: {ex}");
                    tcs.TrySetResult(false);
                }
            });
            bool success = tcs.Task.Result;
            return new(request.GetReqID(),
                success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, responseMessage);
        }
    }
}
