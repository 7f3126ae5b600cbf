/*
 * Makes the local player post a praise line in chat and show happy eyes, then holds a 3-second
 * PRAISE timer. Execute answers STATUS_RETRY while a KILL or PRAISE timer runs and resolves the
 * local PlayerHealth from the Photon actor number. It then does the chat and eye work in a queued
 * action and blocks on that action's three-state result. Only a null result skips the timer, while
 * true and false both start it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MyBox;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;
using System.Threading.Tasks;
using Random = UnityEngine.Random;
using Photon.Pun;

namespace TallaVex.Effects
{
    public class PraiseCrowdControlEffect : BaseEffect
    {
        public PraiseCrowdControlEffect(ControlClient client, CrowdRequest request)
            : base(client, request) { }

        public override CrowdResponse Execute()
        {
            // This answers STATUS_RETRY, not failure, while either timer runs, so praise does not
            // start during a KILL or on top of another PRAISE.
            if (TimedThread.isRunning(TimedType.KILL))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");
            }

            if (TimedThread.isRunning(TimedType.PRAISE))
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");
            }

            var random = request.code.ToLowerInvariant().Contains("random_");

            bool success = false;
            // A missing LocalPlayer maps to -1, which is refused just below, before any lookup.
            var actorNumber = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

            if (actorNumber == -1)
            {
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
            }

            try
            {
                // .Result blocks this thread until the lookup finishes, and an exception from the
                // lookup lands in the outer catch, leaving success false.
                var player = HelperUtils.FindPlayerHealthByAvatarNumber(actorNumber).Result;

                if (player == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
                }

                // The rest touches game objects, so it runs on the main thread through the action
                // queue. A null result refuses the praise before it starts, so no timer runs.
                var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        if (!player.isActiveAndEnabled)
                        {
                            tcs.TrySetResult(null);
                            return;
                        }

                        var playerView = player.GetComponent<PhotonView>();

                        if (playerView == null)
                        {
                            tcs.TrySetResult(null);
                            return;
                        }

                        // Define a list of random messages
                        List<string> messages = new List<string>
                        {
                            "I LOVE CROWD CONTROL!",
                            "CROWD CONTROL IS THE BEST!",
                            "THANK YOU CROWD CONTROL!",
                            "CROWD CONTROL MAKES THIS GAME SO MUCH BETTER!",
                            "I CAN'T PLAY WITHOUT CROWD CONTROL!",
                            "CROWD CONTROL IS AMAZING!"
                        };

                        // Select a random message from the list
                        string randomMessage = messages[UnityEngine.Random.Range(0, messages.Count)];

                        // Chat is taken over only when a ChatManager exists, and the eye change
                        // below still runs without one.
                        if (ChatManager.instance != null)
                        {
                            ChatManager.instance.PossessChatScheduleStart(2);
                            ChatManager.instance.PossessChat(ChatManager.PossessChatID.Emote, randomMessage, 1f, Color.magenta, 0f, false);
                            ChatManager.instance.PossessChatScheduleEnd();
                        }

                        // Happy eyes are set on this client with a 0.25 argument and then again
                        // through the RPC variant.
                        player?.EyeMaterialOverride(PlayerHealth.EyeOverrideState.Happy, 0.25f);
                        player?.EyeMaterialOverrideRPC(PlayerHealth.EyeOverrideState.Happy);

                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        CrowdControlMod.mls.LogError($"Error executing PraiseCrowdControlEffect: {ex.Message}");
                        tcs.TrySetResult(false);
                    }
                });

                // Blocks until the queued action finishes. The result is null for an inactive
                // player or a missing PhotonView, false if the action threw, and true once the
                // chat and eyes were applied.
                bool? praised = tcs.Task.Result;
                if (praised == null)
                {
                    return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");
                }

                success = praised.Value;
            }
            catch (Exception ex)
            {
                CrowdControlMod.mls.LogError($"Error executing PraiseCrowdControlEffect: {ex.Message}");

                // A failure here falls through to the timer, so the response is a TimedResponse
                // with STATUS_FAILURE and 3000 ms, and PRAISE still counts as running for those 3
                // seconds.
                success = false;
            }

            // Start an effect (timed) thread.
            var handler = new TimedThread(request.GetReqID(), TimedType.PRAISE, 3000, null);
            new System.Threading.Thread(handler.Run).Start();

            return new TimedResponse(request.GetReqID(), 3000, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "");
        }
    } // class
} // namespace
