/*
 * Restores the local player's energy to its starting value and shows a notice. It is turned away
 * with RETRY while Infinite Stamina runs. Otherwise a queued main-thread action does the refill,
 * but only when energy differs from the start value. Execute blocks on the completion source to
 * build a success or failure response.
 */
using System.Threading.Tasks;
using MyBox;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerRefillEnergyEffect : BaseEffect
    {
        public PlayerRefillEnergyEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    // Energy already at the start value, a missing controller and an inactive
                    // player object all give false. An exception is logged and also gives false,
                    // so all of these share the one message below.
                    if (playerController != null && playerController.EnergyStart != playerController.EnergyCurrent && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.EnergyCurrent = playerController.EnergyStart;
                        MyBox.Singleton<MissionUI>.Instance?.MissionText("CC Energy Refilled", Color.green, Color.green, 1);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error Energy Refilled: {e}");
                    tcs.TrySetResult(false);
                }
            });
            bool success = tcs.Task.Result;
            // The full-energy message is attached to a refusal only.
            return new CrowdResponse(request.GetReqID(), success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, success ? "" : "Cannot refill energy when it is full.");
        }
    }
}
