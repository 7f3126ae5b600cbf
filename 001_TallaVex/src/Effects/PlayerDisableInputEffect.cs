/*
 * Disables all player input for a time. Only a running DISABLE_INPUT timer blocks it, while the
 * other movement effects here check that timer and refuse while it runs. The InputDisable call is
 * queued for the main thread and Execute waits on the completion source for it. The timer and
 * timed response follow only on success.
 */
using System.Threading;
using System.Threading.Tasks;
using MyBox;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerDisableInputEffect : BaseEffect
    {
        public PlayerDisableInputEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;

            if (request.duration > 0)
                dur = request.duration / 1000;

            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Disable input is already active.");

            // RunContinuationsAsynchronously keeps work that follows the result off the thread
            // that sets it, here the main thread running the queued action.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    if (playerController != null && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.InputDisable(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error DISABLE_INPUT: {e}");
                    tcs.TrySetResult(false);
                }
            });

            // Waits for the queued action. A missing or inactive controller sets false rather than
            // leaving this wait open.
            bool success = tcs.Task.Result;
            if (!success) return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);

            new Thread(new TimedThread(request.GetReqID(), TimedType.DISABLE_INPUT, dur * 1000).Run).Start();
            return new TimedResponse(request.GetReqID(), dur * 1000);
        }
    }
}
