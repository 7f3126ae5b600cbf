/*
 * Gives the local player low gravity for a time through the Feather call. It follows the same
 * steps as the other timed player effects: conflict checks, then a queued main-thread call awaited
 * through a completion source, then a FEATHER TimedThread and a timed response.
 */
using System.Threading;
using System.Threading.Tasks;
using MyBox;

namespace TallaVex.Effects
{
    public class PlayerFeatherEffect : BaseEffect
    {
        public PlayerFeatherEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;

            // Milliseconds to whole seconds: 45000 gives 45, and a zero or negative duration keeps
            // 30.
            if (request.duration > 0)
                dur = request.duration / 1000;

            // A running Feather returns RETRY rather than failure, so the request may be tried
            // again once the timer ends. A running Disable Input is a hard failure.
            if (TimedThread.isRunning(TimedType.FEATHER))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "Low Gravity is already active.");

            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot activate Low Gravity while Disabled Input is active.");

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    if (playerController != null && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.Feather(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error FEATHER: {e}");
                    tcs.TrySetResult(false);
                }
            });

            bool success = tcs.Task.Result;
            // No message is attached here: a missing or inactive controller and a logged exception
            // both end as a bare failure.
            if (!success) return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);

            new Thread(new TimedThread(request.GetReqID(), TimedType.FEATHER, dur * 1000).Run).Start();
            return new TimedResponse(request.GetReqID(), dur * 1000);
        }
    }
}
