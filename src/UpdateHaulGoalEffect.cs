/*
 * Raises or lowers the extraction haul goal by a tenth. Execute runs on the requesting client: it
 * sends "update_haul" with a decrease flag to the host, waits up to SERVER_TIMEOUT for a status
 * and, on success, queues an on-screen notice. Trigger handles the network message: a queued
 * action finds an extraction point, computes and range-checks the new goal, and applies it through
 * HaulGoalSetRPC. Failures with a specific reason are answered from inside the action, the rest
 * after the await.
 */
using BepinControl.RPCCommands;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace BepinControl.Effects
{
    public class UpdateHaulGoalEffect : BaseEffect
    {
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            // Three-state result: true means applied, false means an exception occurred, null
            // means the action already answered with its own reason.
            var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        // Convert.ToString turns a bool true into "True", so lowercasing accepts
                        // either a bool or a "true" string in the payload.
                        bool decrease = Convert.ToString(message.payload["decrease"]).ToLower() == "true";
                        // Takes the first extraction point whose goal is not zero; when there is
                        // none the request fails with an empty message.
                        ExtractionPoint extractionPoint = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()
                            .FirstOrDefault(ep => ep.haulGoal != 0);

                        if (extractionPoint == null)
                        {
                            MessageHandler.SendResponse(
                                message.id, message.senderID,
                                CrowdResponse.Status.STATUS_FAILURE, "");
                            tcs.TrySetResult(null);
                            return;
                        }

                        if (extractionPoint.haulGoal == 0)
                        {
                            MessageHandler.SendResponse(
                                message.id, message.senderID,
                                CrowdResponse.Status.STATUS_FAILURE, "Extraction Goal not set yet!");
                            tcs.TrySetResult(null);
                            return;
                        }

                        float changePercent = 0.1f;
                        // The step is 10% rounded up: goal 25 gives ceil(2.5) = 3, so 28 on
                        // increase or 22 on decrease; goal 1 decreased gives 0 and is rejected
                        // below.
                        int changeAmount = Mathf.CeilToInt(extractionPoint.haulGoal * changePercent) * (decrease ? -1 : 1);
                        int newGoal = Mathf.Max(0, extractionPoint.haulGoal + changeAmount);
                        // Accepted goals run from 1 up to 99,999,999; anything outside is refused
                        // with a message naming the direction.
                        if (newGoal < 1 || newGoal >= 100000000)
                        {
                            MessageHandler.SendResponse(
                                    message.id, message.senderID,
                                    CrowdResponse.Status.STATUS_FAILURE,
                                    decrease ? "Cannot decrease the goal past $1" : "Cannot increase the goal past $100,000,000");
                            tcs.TrySetResult(null);
                            return;
                        }

                        // Called directly as a method with a default PhotonMessageInfo rather than
                        // sent as a Photon RPC.
                        extractionPoint.HaulGoalSetRPC(newGoal, new PhotonMessageInfo());
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError($"Error updating extraction goal: {ex.Message}");
                        tcs.TrySetResult(false);
                    }
                });
            }
            catch (Exception ex)
            {
                // Only covers enqueueing; errors inside the action are handled by its own catch.
                CrowdControlMod.mls.LogError($"Unexpected error in extraction goal trigger: {ex.Message}");
                tcs.TrySetResult(false);
            }

            bool? success = await tcs.Task;
            // null: a failure with its reason was answered inside the action
            if (success == null)
                return;
            MessageHandler.SendResponse(
                message.id, message.senderID,
                success == true ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "");
        }

        public UpdateHaulGoalEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            // Direction comes from the effect code: any code containing "decrease_" lowers the
            // goal, all others raise it.
            bool decrease = request.code.ToLowerInvariant().Contains("decrease_");
            int localActorNumber = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;

            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // Registered before sending so an immediate reply still finds a responder.
                MessageHandler.AddResponder(request.id, status => tcs.SetResult(status));
                MessageHandler.SendMessageToHost("update_haul", request.id, localActorNumber, localActorNumber,
                    payload: new Dictionary<string, object> { { "decrease", decrease } });

                // Blocks this thread; no reply within SERVER_TIMEOUT returns RETRY. The responder
                // is removed on each exit path.
                if (tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    var status = tcs.Task.Result;
                    MessageHandler.RemoveResponder(request.id);
                    // The notice is queued only on success; a decrease is shown in green and an
                    // increase in red.
                    if (status == CrowdResponse.Status.STATUS_SUCCESS)
                        CrowdControlMod.ActionQueue.Enqueue(() => MyBox.Singleton<MissionUI>.Instance?
                                .MissionText(decrease ? "CC Haul Goal Decreased!" : "CC Haul Goal Increased!",
                                    decrease ? Color.green : Color.red, decrease ? Color.green : Color.red));
                    return CreateResponse(status);
                }

                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to update haul goal.");
            }
        }
    }
}
