/*
 * Breaks one random valuable near a player. Execute runs on the requesting client: it registers a
 * responder for the request id, sends a "destroy_random_item" message to the host and blocks until
 * a status arrives or SERVER_TIMEOUT passes. Trigger handles such a network message: it finds the
 * target player's health component, queues the physics search and break on
 * CrowdControlMod.ActionQueue, awaits the queued result and answers the sender with the message
 * id.
 */
using BepinControl.RPCCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace BepinControl.Effects
{
    public class DamageRandomValuableEffect : BaseEffect
    {
        public static async Task Trigger(MessageHandler.NetworkMessage message)
        {
            try
            {
                int targetActor = message.targetActor;
                // Completed from inside the queued action; RunContinuationsAsynchronously keeps
                // the await below from resuming inline on the thread that sets the result.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                string responseMessage = "";
                var playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                if (playerHealth == null)
                {
                    MessageHandler.SendResponse(message.id, message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE, "Unable to find valuable to damage.");
                    return;
                }

                var pView = playerHealth.GetComponent<Photon.Pun.PhotonView>();
                // The found component's PhotonView must be owned by the requested actor; an object
                // belonging to another player is answered as a failure.
                if (pView == null || pView.Owner.ActorNumber != targetActor)
                {
                    MessageHandler.SendResponse(message.id, message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE, "Unable to find valuable to damage.");
                    return;
                }

                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        // Collects colliders within a 5-unit radius of the player; several
                        // colliders of one valuable share a root, so the HashSet keeps each root
                        // object once.
                        var hitColliders = Physics.OverlapSphere(playerHealth.transform.position, 5f);
                        HashSet<GameObject> uniqueParents = new();
                        foreach (var collider in hitColliders)
                        {
                            if (collider.CompareTag("Phys Grab Object"))
                            {
                                var parent = collider.transform.root;
                                // Only roots whose name contains "Valuable" count; a tagged grab
                                // object under any other root is skipped.
                                if (parent.name.Contains("Valuable"))
                                {
                                    uniqueParents.Add(parent.gameObject);
                                }
                            }
                        }

                        if (uniqueParents.Count > 0)
                        {
                            var uniqueList = uniqueParents.ToList();
                            // Range with int arguments excludes the upper bound: with 3 roots the
                            // index is 0, 1 or 2.
                            int randomIndex = UnityEngine.Random.Range(0, uniqueList.Count);
                            var rndValuable = uniqueList[randomIndex];
                            var destructible = rndValuable.GetComponent<PhysGrabObjectImpactDetector>();
                            if (destructible != null)
                            {
                                destructible.BreakHeavy(rndValuable.transform.position, false);
                                tcs.TrySetResult(true);
                            }
                            else
                            {
                                // A valuable root without an impact detector is reported as a
                                // failure with an empty message.
                                tcs.TrySetResult(false);
                            }
                        }
                        else
                        {
                            responseMessage = "Unable to find valuable to damage.";
                            tcs.TrySetResult(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError($"Error damaging valuable: {ex}");
                        tcs.TrySetResult(false);
                    }
                });

                // Waits for the queued action; each path inside it, including its catch, sets a
                // result.
                bool success = await tcs.Task;
                MessageHandler.SendResponse(message.id, message.senderID,
                    success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, responseMessage);
            }
            catch (Exception ex)
            {
                // Covers the lookups done before queueing; failures here reply with an empty
                // message.
                CrowdControlMod.mls.LogInfo($"Failed to process damage effect: {ex}");
                MessageHandler.SendResponse(message.id, message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE, "");
            }
        }

        public DamageRandomValuableEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int localActorNumber = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // The responder is registered before sending, so a reply that arrives right away
                // still finds it.
                MessageHandler.AddResponder(request.id, status => tcs.SetResult(status));
                // The local actor number fills both actor arguments, so the player searched around
                // is this client's own.
                MessageHandler.SendMessageToHost("destroy_random_item", request.id, localActorNumber, localActorNumber);

                // Blocks the calling thread; with no reply within SERVER_TIMEOUT the request is
                // answered with RETRY. The responder is removed on each exit path so a late reply
                // has nothing to complete.
                if (tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    var status = tcs.Task.Result;
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(status);
                }

                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
            }
            catch (Exception)
            {
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to destory item.");
            }
        }
    }
}
