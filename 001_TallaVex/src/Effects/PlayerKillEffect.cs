/*
 * Kills the local player through ChatManager's self-destruction and records a KILL timed effect.
 * Execute refuses while a KILL or INVINCIBLE timer is running and asks for a retry during PRAISE.
 * It then blocks first on the PlayerHealth lookup and then on an action queued to
 * CrowdControlMod.ActionQueue. A kill that happened starts a TimedThread of type KILL with 4000,
 * which the KILL check at the top then reports as running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Photon.Pun;

namespace TallaVex.Effects
{
    public class PlayerKillEffect : BaseEffect
    {
        public PlayerKillEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }

        public override CrowdResponse Execute()
        {
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");

            bool success = false;

            // A null LocalPlayer maps to -1 and fails at once.
            int myPlayerActorNumber = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            
            if (myPlayerActorNumber == -1)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
            }

            // The order of the checks decides the answer: a running KILL timer wins over
            // INVINCIBLE and PRAISE, and only PRAISE returns STATUS_RETRY, so that request can be
            // tried again later.
            if (TimedThread.isRunning(TimedType.KILL))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Kill Player when they are already dead.");
            }
            
            if (TimedThread.isRunning(TimedType.INVINCIBLE))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Kill Player while they are invincible.");
            }

            if (TimedThread.isRunning(TimedType.PRAISE))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY);
            }
            
            try
            {
                // .Result blocks this thread until the lookup finishes, unlike the awaits in the
                // effects' Trigger methods.
                var health = HelperUtils.FindPlayerHealthByAvatarNumber(myPlayerActorNumber).Result;

                if (health == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
                }

                // The rest touches game objects, so it runs on the main thread through the action
                // queue. A null result refuses the kill before it is tried.
                var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        // An inactive or disabled health component, or one without a PhotonView,
                        // yields null, which refuses the request without logging anything.
                        if (!health.isActiveAndEnabled)
                        {
                            tcs.TrySetResult(null);
                            return;
                        }

                        var photonView = health.GetComponent<PhotonView>();
                        if (photonView == null)
                        {
                            tcs.TrySetResult(null);
                            return;
                        }

                        // Trigger self destruction through the ChatManager
                        if (ChatManager.instance != null)
                        {
                            // Success depends only on this call being reached; if ChatManager is absent
                            // the result is failure and no timer starts.
                            ChatManager.instance.PossessSelfDestruction();
                            // The lambda writes the outer success variable as well as the task
                            // result; success is reassigned from killed below either way.
                            success = true;
                        }
                        tcs.TrySetResult(success);
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError("Error executing KillPlayer: " + ex.Message);
                        tcs.TrySetResult(false);
                    }
                });

                // This blocks until the queued action sets a result; every path in the action,
                // including its catch, sets one.
                bool? killed = tcs.Task.Result;
                if (killed == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);
                }

                success = killed.Value;
            }
            catch (Exception ex)
            {
                // An exception from the lookup or the wait leaves success false, so no timer
                // starts, but a TimedResponse is still returned.
                CrowdControlMod.mls.LogError("Error executing KillPlayer: " + ex.Message);
                success = false;
            }
            
            // Start Timer, only for a kill that happened
            if (success)
            {
                new Thread(new TimedThread(request.GetReqID(), TimedType.KILL, 4000).Run).Start();
            }

            // The response carries 4000 whatever the status, the same value the timer is given.
            return new TimedResponse(request.GetReqID(), 4000, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "");
        }
    }
}
