/*
 * Refills the local player's energy to its starting value, applied on the game thread through
 * CrowdControlMod.ActionQueue. Execute blocks on the result. The request is retried while infinite
 * stamina runs, and fails when energy already equals EnergyStart or no active PlayerController
 * exists.
 */
using BepinControl;
using System;
using UnityEngine;
using System.Threading.Tasks;

namespace BepinControl.Effects
{
    public class PlayerRefillEnergyEffect : BaseEffect
    {
        public PlayerRefillEnergyEffect(ControlClient client, CrowdRequest request) : base(client, request) { }
        public override CrowdResponse Execute()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
            {
                // RETRY here keeps the refill from being used up while infinite stamina is active.
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");
            }
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var PC = MyBox.Singleton<PlayerController>.Instance;
                    // Energy counts as full when EnergyCurrent equals EnergyStart; any other value
                    // is set back to EnergyStart.
                    if (PC != null && PC.EnergyStart != PC.EnergyCurrent && PC.gameObject.activeInHierarchy)
                    {
                        PC.EnergyCurrent=PC.EnergyStart;
                        MissionUI missionUI = MyBox.Singleton<MissionUI>.Instance;
                        missionUI?.MissionText("CC Energy Refilled", Color.green, Color.green, 1.0f);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error Energy Refilled: {e}");
                    tcs.TrySetResult(false);
                }
            });
            bool result = tcs.Task.Result;
            // The same message text is sent with either status; it only explains the failure case.
            return new CrowdResponse(request.GetReqID(), result ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "Cannot refill energy when it is full.");
        }
    }
}
