using System;
using System.Threading;
using UnityEngine;
using Photon.Pun;

namespace TallaVex.Effects
{
    /// <summary>
    /// Kills the local player through self destruction and starts a 4-second KILL timer that blocks
    /// repeated kills.
    /// </summary>
    public class PlayerKillEffect : BaseEffect
    {
        public PlayerKillEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }

        public override CrowdResponse Execute()
        {
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");

            bool success = false;

            // -1 marks "no local player"; this is checked before any lookup.
            int myPlayerActorNumber = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            
            if (myPlayerActorNumber == -1)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
            }

            // An active KILL timer means a kill just happened, so a second one is refused.
            if (TimedThread.isRunning(TimedType.KILL))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Kill Player when they are already dead.");;
            }
            
            if (TimedThread.isRunning(TimedType.INVINCIBLE))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Kill Player while they are invincible.");
            }

            if (TimedThread.isRunning(TimedType.PRAISE))
            {
                // Retry rather than failure: the kill can go through once the PRAISE timer ends.
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY);
            }
            
            try
            {
                var health = HelperUtils.FindPlayerHealthByAvatarNumber(myPlayerActorNumber).Result;

                if (health == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
                }

                if (!health.isActiveAndEnabled)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
                }

                var photonView = health.GetComponent<PhotonView>();
                if (photonView == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
                }

                // Trigger self destruction through the ChatManager
                if (ChatManager.instance != null)
                {
                    // Success depends only on this call being reached; if ChatManager is absent
                    // the result is failure, yet the timer below still starts.
                    ChatManager.instance.PossessSelfDestruction();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                CrowdControlMod.mls.LogError("Error executing KillPlayer: " + ex.Message);
                success = false;
            }
            
            // Start Timer
            new Thread(new TimedThread(request.GetReqID(), TimedType.KILL, 4000).Run).Start();

            return new TimedResponse(request.GetReqID(), 4000, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "");
        }
    }
}
