/*
 * Raises or lowers the level's haul goal by about 10% through the network host. Execute reads the
 * direction from the request code, registers a responder under the request id and sends
 * update_haul with a decrease flag. It waits up to the server timeout and shows a notice on
 * success. Trigger, on the receiving side, picks the first extraction point with a non-zero goal
 * on the main thread, checks the new value's range and applies it with HaulGoalSetRPC. Failures
 * answer from inside the queued action, and success answers after it.
 */
using MyBox;
using Photon.Pun;
using MessageHandler = TallaVex.RPCCommands.MessageHandler;
using NetworkMessage = TallaVex.RPCCommands.MessageHandler.NetworkMessage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace TallaVex.Effects
{
    public class UpdateHaulGoalEffect : BaseEffect
    {
        public UpdateHaulGoalEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public static async Task Trigger(NetworkMessage message)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {
                        // The payload holds a bool from Execute, and Convert.ToString gives "True"
                        // or "False", so it is lowercased before the compare.
                        bool decrease = Convert.ToString(message.payload["decrease"]).ToLower() == "true";
                        // Only extraction points with a non-zero goal qualify; with none, the
                        // request fails with no message.
                        var extractionPoint = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()
                            .FirstOrDefault(ep => ep.haulGoal != 0);

                        if (extractionPoint == null)
                        {
                            MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
                            tcs.TrySetResult(false);
                            return;
                        }

                        if (extractionPoint.haulGoal == 0)
                        {
                            MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "Extraction Goal not set yet!");
                            tcs.TrySetResult(false);
                            return;
                        }

                        // Calculate 10% increment/decrement, rounded to whole number
                        float percentage = 0.10f;
                        // The step is 10% rounded up, so it is at least 1 for any positive goal. A
                        // goal of 1234 gives 123.4, rounded to 124, so the result is 1358 up or
                        // 1110 down; a goal of 5 gives a step of 1.
                        int change = Mathf.CeilToInt(extractionPoint.haulGoal * percentage) * (decrease ? -1 : 1);

                        // Ensure the goal is not negative
                        int newGoal = Mathf.Max(0, extractionPoint.haulGoal + change);

                        // Allowed goals run from 1 to 99,999,999, and a negative result is first
                        // clamped to 0 so it fails here. A goal of 1 lowered by 1 gives 0 and is
                        // refused; 95,000,000 raised by 9,500,000 gives 104,500,000 and is
                        // refused.
                        if (newGoal < 1 || newGoal >= 100000000)
                        {
                            MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, decrease ? "Cannot decrease the goal past $1" : "Cannot increase the goal past $100,000,000");
                            tcs.TrySetResult(false);
                            return;
                        }

                        extractionPoint.HaulGoalSetRPC(newGoal);

                        tcs.TrySetResult(true);
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError("Error updating extraction goal: " + e.Message);
                        MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
                        tcs.TrySetResult(false);
                    }
                });
            }
            catch (Exception e)
            {
                // Reached only if enqueueing itself throws, since the queued action catches its
                // own errors.
                CrowdControlMod.mls.LogError("Unexpected error in extraction goal trigger: " + e.Message);
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
                tcs.TrySetResult(false);
            }

            // Each failure path has already sent its failure response, so only a success is sent
            // here: one response for each id.
            bool success = await tcs.Task;
            if (success)
            {
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_SUCCESS);
            }
        }
        public override CrowdResponse Execute()
        {
            bool fromRand = request.code.ToLowerInvariant().Contains("random_");
            // Any code containing decrease_ lowers the goal, and every other code raises it.
            bool decrease = request.code.ToLowerInvariant().Contains("decrease_");

            int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            int targetActor = actorNumber;

            try
            {
                var completionSource = new TaskCompletionSource<CrowdResponse.Status>();

                MessageHandler.AddResponder(request.id, status =>
                {
                    completionSource.SetResult(status);
                });

                var payload = new Dictionary<string, object>
                {
                    { "decrease", decrease },
                };

                MessageHandler.SendMessageToHost("update_haul", request.id, actorNumber, targetActor, payload);

                // The responder is removed on both the answered path and the timeout path, and a
                // timeout returns RETRY.
                if (completionSource.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    var status = completionSource.Task.Result;
                    MessageHandler.RemoveResponder(request.id);
                    if (status == CrowdResponse.Status.STATUS_SUCCESS)
                    {
                        CrowdControlMod.ActionQueue.Enqueue(() =>
                        {
                            // Green for a lower goal, red for a higher one.
                            var color = decrease ? Color.green : Color.red;
                            var text = decrease ? "CC Haul Goal Decreased!" : "CC Haul Goal Increased!";
                            MyBox.Singleton<MissionUI>.Instance?.MissionText(text, color, color, 1);
                        });
                    }

                    return CreateResponse(status);
                }

                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
            }
            catch (Exception)
            {
                // An exception while sending or waiting gives a failure with a message.
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to update haul goal.");
            }
        }
    }
}
