/*
 * Doubles the local player's speed as a timed effect. Execute refuses while SPEED or DISABLE_INPUT
 * is already running, applies the override through the action queue and blocks until that queued
 * action reports. It then starts a TimedThread of the same length, so later requests see SPEED as
 * running.
 */
using MyBox;
using Newtonsoft.Json;
using UnityEngine;
using System;

namespace TallaVex.Effects
{
    public class PlayerSpeedEffect : BaseEffect
    {
        public PlayerSpeedEffect(ControlClient client, CrowdRequest request)
            : base(client, request) { }

        public override CrowdResponse Execute()
        {
            // The duration is in seconds here, with a default of 30. request.duration arrives in
            // milliseconds and integer division cuts it down, so 15500 becomes 15 and the timer
            // and response below use 15000, while any value under 1000 gives 0.
            int dur = 30;
            if (request.duration > 0)
            {
                dur = request.duration / 1000;
            }

            if (TimedThread.isRunning(TimedType.SPEED))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Increse Player Speed is already active.");
            }

            if (TimedThread.isRunning(TimedType.DISABLE_INPUT))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot Increase Speed while Disable Input is active.");
            }

            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var player = Singleton<PlayerController>.Instance;
                    // A missing or inactive player object counts as a failure, so no timer is
                    // started.
                    if (player != null && player.gameObject.activeInHierarchy)
                    {
                        player.OverrideSpeed(2f, dur);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error OverrideSpeed: {e}");
                    tcs.TrySetResult(false);
                }
            }
            );

            if (tcs.Task.Result == false)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            }

            // Start an effect (timed) thread.
            var handler = new TimedThread(request.GetReqID(), TimedType.SPEED, dur * 1000, null);
            new System.Threading.Thread(handler.Run).Start();

            return new TimedResponse(request.GetReqID(), dur * 1000, CrowdResponse.Status.STATUS_SUCCESS, "");
        }
    } // class
} // namespace
