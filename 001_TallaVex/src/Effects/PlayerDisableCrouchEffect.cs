/*
 * Temporarily stops the local player from crouching. The request is refused while the same effect
 * or Disable Input is running. Otherwise the crouch call is queued for the main thread and the
 * caller waits on a completion source for its outcome. A DISABLE_CROUCH TimedThread is then
 * started to mark the effect as active for its length.
 */
using System.Threading;
using System.Threading.Tasks;
using MyBox;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerDisableCrouchEffect : BaseEffect
    {
        public PlayerDisableCrouchEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;

            // A positive duration in milliseconds is cut to whole seconds, so 20000 gives 20;
            // otherwise 30 seconds are used.
            if (request.duration > 0)
                dur = request.duration / 1000;

            if (TimedThread.isRunning(TimedType.DISABLE_CROUCH))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Disable Crouch is already enabled.");
            // Disable Input excludes this effect, while PlayerDisableInputEffect makes no check
            // the other way round.
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot disable Crouch when Disable Input is active.");

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    if (playerController != null && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.CrouchDisable(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error DISABLE_CROUCH: {e}");
                    tcs.TrySetResult(false);
                }
            });

            bool success = tcs.Task.Result;
            if (!success) return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);

            // The timer gets the seconds back as milliseconds, so the reported length drops any
            // remainder cut off above: 20500 requested gives 20000.
            new Thread(new TimedThread(request.GetReqID(), TimedType.DISABLE_CROUCH, dur * 1000).Run).Start();
            return new TimedResponse(request.GetReqID(), dur * 1000);
        }
    }
}
