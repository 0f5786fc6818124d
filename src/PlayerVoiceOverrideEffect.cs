/*
 * Shifts the local player's voice pitch for a number of seconds. Execute turns the request into a
 * "high" or "low" code and a duration in seconds, sends them in an "override_voice" message,
 * starts a PITCH timer and returns success at once without waiting for a reply. Trigger handles
 * the message: it maps the code to a pitch factor, finds the target avatar, and queues a call that
 * reads the non-public voiceChat field of PlayerAvatar and calls OverridePitch on it. Trigger
 * sends no response; its errors are only logged.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using REPOLib.Modules;
using UnityEngine;
using static BepinControl.RPCCommands.MessageHandler;

namespace BepinControl.Effects;

public class PlayerVoiceOverrideEffect : BaseEffect
{
    public PlayerVoiceOverrideEffect(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    public static async Task Trigger(NetworkMessage message)
    {
        try
        {
            int targetActor = message.targetActor;
            string pitchcode = Convert.ToString(message.payload["pitch"]);
            // Any code containing "low" gives 0.65 and anything else gives 1.35; Execute only ever
            // sends "high" or "low".
            float pitch = pitchcode.Contains("low") ? 0.65f : 1.35f;
            // The duration arrives in whole seconds, as Execute put it in the payload.
            float duration = Convert.ToInt32(message.payload["duration"]);

            PlayerAvatar playerAvatar = await HelperUtils.FindPlayerAvatarByNumber(targetActor);

            if (playerAvatar == null)
            {
                return;
            }
            
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    if (playerAvatar != null)
                    {
                        var voiceField = typeof(PlayerAvatar).GetField("voiceChat", BindingFlags.NonPublic | BindingFlags.Instance);
                        if(voiceField != null)
                        {
	                        // A null voiceChat makes the next call throw, which the catch below
	                        // logs.
	                        PlayerVoiceChat voiceChat = (PlayerVoiceChat)voiceField.GetValue(playerAvatar);
	                        voiceChat.OverridePitch(pitch, 1f, 2f, duration, 0f, 0f);
                        }
                    }
                }
                catch (Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error overriding voice: {e}");
                }
            });
        }
        catch (Exception e)
        {
            CrowdControlMod.mls.LogError($"Error overriding voice: {e}!");
        }
    }

    public override CrowdResponse Execute()
    {
        // Measured in seconds, with a default of 30. request.duration is in milliseconds and
        // integer division truncates, so 15500 becomes 15 and 500 becomes 0.
        int secs = 30;
        if (request.duration > 0)
        {
            secs = request.duration / 1000;
        }

        // Pitch changes are refused while a speed, slow or another pitch timer is running.
        if (TimedThread.isRunning(TimedType.SPEED))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_FAILURE,
                "Cannot change pitch while Fast Player is active."
            );
        }

        if (TimedThread.isRunning(TimedType.SLOW))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_FAILURE,
                "Cannot change pitch while Slow Player is active."
            );
        }

        if (TimedThread.isRunning(TimedType.PITCH))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_FAILURE,
                "Cannot change pitch while it is already active."
            );
        }

        // Only a code containing "high" gives a high pitch; every other code falls through to
        // "low".
        string pitchcode = request.code.ToLowerInvariant().Contains("high") ? "high" : "low";
        int avatarID = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        _ = HelperUtils.FindPlayerAvatarByNumber(avatarID).Result; // just find it once locally

        try
        {
            // The message id is 0 and no responder is registered, so no reply is awaited. A failed
            // send is only logged, and the effect still reports success.
            SendMessageToHost(
                "override_voice",
                0,
                avatarID,
                avatarID,
                payload: new Dictionary<string, object>
                {
                    { "pitch", pitchcode },
                    { "duration", secs },
                }
            );
        }
        catch (Exception e)
        {
            CrowdControlMod.mls.LogError($"Error sending message to host: {e}");
        }

        // The PITCH timer runs for the same span as the override, and it is what the PITCH check
        // above sees.
        TimedThread tThread = new TimedThread(request.GetReqID(), TimedType.PITCH, secs * 1000);
        Thread thread = new Thread(tThread.Run);
        thread.Start();
        return new TimedResponse(request.GetReqID(), secs * 1000, CrowdResponse.Status.STATUS_SUCCESS);
    }


}
