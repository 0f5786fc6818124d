/*
 * Kills the local player by calling PossessSelfDestruction on ChatManager, after checking that the
 * player exists and that no kill, invincibility or praise timer is running. Once those checks
 * pass, a four second KILL timer is started on a new thread whatever the outcome. The first check
 * looks at that same KILL timer, so a repeat kill inside that window is refused.
 */
using Photon.Pun;
using System;
using static BepinControl.RPCCommands.MessageHandler;

namespace BepinControl.Effects;

public class PlayerKillEffect : BaseEffect
{
    public PlayerKillEffect(ControlClient client, CrowdRequest request)
        : base(client, request) { }

    public override CrowdResponse Execute()
    {
        bool success = false;
        // A missing local player is marked by -1; the ?. and ?? turn a null LocalPlayer into that
        // value.
        int avatarID = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

        if (avatarID == -1)
        {
            return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
        }

        if (TimedThread.isRunning(TimedType.KILL))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_FAILURE,
                "Cannot Kill Player when they are already dead."
            );
        }

        if (TimedThread.isRunning(TimedType.INVINCIBLE))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_FAILURE,
                "Cannot Kill Player while they are invincible."
            );
        }

        // A running praise timer gives a retry status rather than failure, unlike the kill and
        // invincibility cases.
        if (TimedThread.isRunning(TimedType.PRAISE))
        {
            return new CrowdResponse(
                request.GetReqID(),
                CrowdResponse.Status.STATUS_RETRY
            );
        }

        try
        {
            // .Result blocks this thread until the lookup task completes.
            PlayerHealth playerHealth = HelperUtils.FindPlayerHealthByAvatarNumber(avatarID).Result;

            if (playerHealth == null)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
            }

            if (!playerHealth.isActiveAndEnabled)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
            }

            PhotonView photonView = playerHealth.GetComponent<PhotonView>();

            if (photonView == null)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
            }

            // success is set only when ChatManager.instance exists. Otherwise the response is a
            // failure, but the timer below still starts.
            if (ChatManager.instance != null)
            {
                ChatManager.instance.PossessSelfDestruction();
                success = true;
            }
        }
        catch (Exception ex)
        {
            CrowdControlMod.mls.LogError($"Error executing KillPlayer: {ex.Message}");
            success = false;
        }

        // The early returns above skip this timer. Its 4000 ms matches the duration given in the
        // TimedResponse.
        TimedThread tThread = new TimedThread(request.GetReqID(), TimedType.KILL, 4000);
        System.Threading.Thread thread = new System.Threading.Thread(tThread.Run);
        thread.Start();
        return new TimedResponse(request.GetReqID(), 4000, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE);
    }

}
