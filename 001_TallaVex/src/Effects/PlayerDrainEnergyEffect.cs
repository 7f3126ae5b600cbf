/*
 * Sets the local player's energy to zero and shows an on-screen notice. It is refused while
 * Infinite Stamina runs. The work runs in a queued main-thread action, and Execute blocks on the
 * completion source. It then turns the outcome and any message into a plain success or failure
 * response, with no timer.
 */
using System.Threading.Tasks;
using MyBox;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerDrainEnergyEffect : BaseEffect
    {
        public PlayerDrainEnergyEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE,
                    "Cannot drain energy while Infinite Energy is active.");
            }


            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Written by the queued action before it sets the result, so it is in place when the
            // wait below ends. It stays empty if an exception is thrown.
            string responseMessage = "";
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    // Energy already at zero, a missing controller and an inactive player object
                    // all take the else branch and report the same already-drained message.
                    if (playerController != null && playerController.EnergyCurrent != 0 && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.EnergyCurrent = 0;
                        var missionUI = MyBox.Singleton<MissionUI>.Instance;
                        if (missionUI != null)
                        {
                            missionUI.MissionText("CC Energy Drained", Color.red, Color.red, 1);
                        }
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        responseMessage = "Energy is already drained.";
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error Drained Energy: {e}");
                    tcs.TrySetResult(false);
                }
            });
            bool success = tcs.Task.Result;
            // Drain is a one-shot change, so a plain status is returned rather than a timed
            // response.
            return new CrowdResponse(request.GetReqID(), success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, responseMessage);
        }
    }
}
