/*
 * Makes the local player post a random praise line in chat and switches their eyes to the Love
 * override, then starts a 3000 ms PRAISE timed thread. Running KILL or PRAISE timers turn the
 * request into a retry. A missing local player, health component or PhotonView returns failure
 * before any timer starts.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using UnityEngine;
using BepinControl.Effects;
using System.Runtime.CompilerServices;
using BepInEx;
using Newtonsoft.Json;
using Random = UnityEngine.Random;
using ManualLogSource = BepInEx.Logging.ManualLogSource;
using Newtonsoft.Json.Linq;

namespace BepinControl.Effects
{
    public class PraiseCrowdControlEffect : BaseEffect
    {
        public PraiseCrowdControlEffect(ControlClient client, CrowdRequest request) : base(client, request) {}

        public override CrowdResponse Execute()
        {
            // While a KILL or PRAISE timer is running the request is retried, so this effect never
            // runs during a kill effect or on top of another praise.
            if (TimedThread.isRunning(TimedType.KILL))
                return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_RETRY);
            
            if (TimedThread.isRunning(TimedType.PRAISE))
                return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_RETRY);
            
            bool status = false;
            // -1 marks "no local player", since LocalPlayer may be null when not connected.
            int localActorNumber = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (localActorNumber == -1)
                return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_FAILURE);
            
            try
            {
                // Blocks on the lookup; each early failure below returns before the timed thread
                // starts.
                var localHealth = HelperUtils.FindPlayerHealthByAvatarNumber(localActorNumber).Result;
                if (localHealth == null)
                {
                    return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_FAILURE);
                }
                if (localHealth.isActiveAndEnabled == false)
                {
                    return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_FAILURE);
                }
                var photonView = localHealth.GetComponent<PhotonView>();
                if (photonView == null)
                {
                    return new CrowdResponse(this.request.GetReqID(),CrowdResponse.Status.STATUS_FAILURE);
                }
                
                    var randomPraiseMessage = new List<string>()
                    {
                        "I LOVE CROWD CONTROL!",
                        "CROWD CONTROL IS THE BEST!",
                        "THANK YOU CROWD CONTROL!",
                        "CROWD CONTROL MAKES THIS GAME SO MUCH BETTER!",
                        "I CAN'T PLAY WITHOUT CROWD CONTROL!",
                        "CROWD CONTROL IS AMAZING!",
                    };

                    // Range with int arguments excludes the upper bound, giving an index from 0 to
                    // 5 for the six messages.
                    var randomIndex = UnityEngine.Random.Range(0, randomPraiseMessage.Count);
                    var praiseMessage = randomPraiseMessage[randomIndex];
                    
                    // make the player say it in chat
                    if (ChatManager.instance != null)
                    {
                        // PossessChat is called between PossessChatScheduleStart and
                        // PossessChatScheduleEnd, in that order.
                        ChatManager.instance.PossessChatScheduleStart(2);
                        ChatManager.instance.PossessChat((ChatManager.PossessChatID) 1, //ID
                            praiseMessage, //Message
                            1f, //p
                            Color.magenta, //TextColor
                            0f, //d
                            false, //force
                            0,
                            null); //event
                        ChatManager.instance.PossessChatScheduleEnd();

                    }
                
                    // Override eyes
                    localHealth?.EyeMaterialOverride(PlayerHealth.EyeOverrideState.Love, 0.25f, 0);
                    localHealth?.EyeMaterialOverrideRPC(PlayerHealth.EyeOverrideState.Love, true);
                    
                    status = true;
            }
            catch (Exception ex)
            {
                CrowdControlMod.mls.LogError("Error executing PraiseCrowdControlEffect: " + ex.Message);
                status = false;
            }

            // Reached after both success and a caught exception, so the 3000 ms PRAISE timer runs
            // either way, while the response carries the real status.
            Thread thread = new Thread(new TimedThread(this.request.GetReqID(), TimedType.PRAISE, 3000).Run);
            thread.Start();
            
            return new TimedResponse(this.request.GetReqID(),3000, status ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE);
        }
    }
    }
