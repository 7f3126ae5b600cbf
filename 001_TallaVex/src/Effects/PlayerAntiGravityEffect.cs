/*
 * Applies a timed anti-gravity effect to the local player for a crowd request. Execute checks for
 * timer conflicts and hands the game call to the main-thread action queue. It then blocks until
 * that action reports back through a completion source. Only after that does it start a
 * TimedThread and answer with a timed response. The ANTI_GRAVITY TimedThread is what later
 * requests see as running.
 */
using System.Threading;
using System.Threading.Tasks;
using MyBox;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerAntiGravityEffect : BaseEffect
    {
        public PlayerAntiGravityEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;

            // A positive request duration is in milliseconds and is cut to whole seconds, so 15500
            // becomes 15 and the timer later runs for 15000 ms. A zero or negative duration keeps
            // the 30 second default.
            if (request.duration > 0)
                dur = request.duration / 1000;

            if (TimedThread.isRunning(TimedType.ANTI_GRAVITY))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Anti-Gravity is already active.");
            // Disable Input excludes this effect, so the two never run together.
            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot enable Anti-Gravity while Disable Input is active.");

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = MyBox.Singleton<PlayerController>.Instance;
                    if (playerController != null && playerController.gameObject.activeInHierarchy)
                    {
                        playerController.AntiGravity(dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error ANTI_GRAVITY: {e}");
                    tcs.TrySetResult(false);
                }
            });

            // Blocks until the queued action sets a result. Every branch of that action, the catch
            // included, sets one, and a failed or refused call never starts the timer below.
            bool success = tcs.Task.Result;
            if (!success) return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE);

            new Thread(new TimedThread(request.GetReqID(), TimedType.ANTI_GRAVITY, dur * 1000).Run).Start();
            return new TimedResponse(request.GetReqID(), dur * 1000);
        }
    }
}
