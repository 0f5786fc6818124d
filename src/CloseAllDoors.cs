/*
 * Closes open doors for a networked request in two halves. Execute runs on the requesting client.
 * It registers a responder under the request id and sends a "close_doors" message through
 * SendMessageToHost, naming the local actor as both sender and target. It then blocks until a
 * status arrives or SERVER_TIMEOUT passes. Trigger handles that message by queuing work on
 * CrowdControlMod.ActionQueue, which finds door hinges and closes each open one through non-public
 * PhysGrabHinge members reached by reflection. That work completes a TaskCompletionSource that
 * Trigger awaits before sending the status back to the message's sender with SendResponse.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using static BepinControl.RPCCommands.MessageHandler;

namespace BepinControl.Effects;

public class CloseAllDoors : BaseEffect
{
    public CloseAllDoors(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    public static async Task Trigger(NetworkMessage message)
    {
        // RunContinuationsAsynchronously keeps the code after the await below, including
        // SendResponse, from running inline inside a TrySetResult call made by the queued action.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Counts only hinges that were open and were closed here; this count alone decides success
        // below.
        int doorsClosed = 0;

        //List of valid doors, to limit the list of hinges from other gates, ladders, etc
        string[] validDoorNames =
        {
            "Wizard Door",
            "Arctic Door",
            "Manor Door",
            "Museum Door"
        };

        try
        {
            // The hinge search runs later, when the queued action is processed, and its outcome
            // reaches this method only through tcs. Every path inside must therefore set a result,
            // or the await below never finishes.
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    // Only the active hinges of the loaded scene: prefab assets and inactive
                    // doors are left alone. The parent-name filter below limits this to doors.
                    var allHinges = UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>().ToList();
                    
                    if (allHinges.Count == 0)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    // closed, CloseImpulse and physGrabObject are non-public. If any lookup
                    // returns null, the effect fails as a whole rather than closing some doors.
                    var closedField = typeof(PhysGrabHinge).GetField("closed", BindingFlags.NonPublic | BindingFlags.Instance);
                    var closeImpulseMethod = typeof(PhysGrabHinge).GetMethod("CloseImpulse", BindingFlags.NonPublic | BindingFlags.Instance);
                    var physGrabObjectField = typeof(PhysGrabHinge).GetField("physGrabObject", BindingFlags.NonPublic | BindingFlags.Instance);

                    if (closedField == null || closeImpulseMethod == null || physGrabObjectField == null)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    foreach (var hinge in allHinges)
                    {
                        var parentDoor = hinge.transform.parent?.gameObject;
                        
                        if (parentDoor == null) {
                            continue;
                        }
                        //validate that the doors name contains one of the hardcoded valid door names
                        if (!validDoorNames.Any(name => parentDoor.name.Contains(name))) {
                            continue;
                        }

                        bool isClosed = (bool)closedField.GetValue(hinge);
                        var physGrabObject = physGrabObjectField.GetValue(hinge) as PhysGrabObject;

                        // Doors that are already closed are left as they are and are not counted.
                        if (!isClosed)
                        {
                            if (physGrabObject != null)
                            {
                                
                                // The door's rigidbody motion is zeroed before the close call, so
                                // it starts from rest.
                                physGrabObject.rb.velocity = Vector3.zero;
                                physGrabObject.rb.angularVelocity = Vector3.zero;
                            }

                            // CloseImpulse takes a single bool argument; false is passed for every
                            // door.
                            closeImpulseMethod.Invoke(hinge, new object[] { false });
                            doorsClosed++;
                        }
                    }

                    // For example, three matching doors that are all already closed leave
                    // doorsClosed at 0, so the request reports failure.
                    if (doorsClosed == 0)
                    {
                        tcs.TrySetResult(false);
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }
                }
                catch (Exception)
                {
                    tcs.TrySetResult(false);
                }
            });
        }
        catch (Exception e)
        {
            // Only reached if enqueueing itself throws; errors inside the queued action are caught
            // there and also give false.
            CrowdControlMod.mls.LogError($"Unexpected error: {e.Message}");
            tcs.TrySetResult(false);
        }

        bool success = await tcs.Task;

        SendResponse(
            message.id,
            message.senderID,
            success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE,
            "No open doors to close!"
        );
    }

    public override CrowdResponse Execute()
    {
        // The local actor number serves as both the sender and the target actor of the message.
        int senderID = PhotonNetwork.LocalPlayer.ActorNumber;
        var responseTcs = new TaskCompletionSource<CrowdResponse.Status>();

        AddResponder(
            request.id,
            (status) =>
            {
                responseTcs.SetResult(status);
            }
        );

        try
        {
            SendMessageToHost("close_doors", request.id, senderID, senderID);

            // Blocks this thread for up to SERVER_TIMEOUT. A timeout is reported as failure, not
            // retry.
            if (!responseTcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
            {
                // The responder is removed on every exit path, so no callback stays registered
                // under this request id.
                RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "No open doors to close!");
            }

            var responseResult = responseTcs.Task.Result;

            RemoveResponder(request.id);
            // The status received from the responder is passed through unchanged, with an empty
            // message.
            return CreateResponse(responseResult, "");
        }
        catch (Exception)
        {
            RemoveResponder(request.id);
            return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "No open doors to close!");
        }
    }



}
