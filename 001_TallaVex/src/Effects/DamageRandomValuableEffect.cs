/*
 * Breaks one random valuable near a player. Execute registers a responder under request.id, sends
 * "destroy_random_item" to the host with itself as target, and blocks up to
 * CrowdDelegates.SERVER_TIMEOUT for a status. Trigger finds the target's PlayerHealth and checks
 * the owner of its PhotonView. It then queues the physics search and the break on
 * CrowdControlMod.ActionQueue, awaits the TaskCompletionSource that the queued action completes,
 * and returns the status to the sender through SendResponse.
 */
using System;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace TallaVex.Effects
{
    public class DamageRandomValuableEffect : BaseEffect
    {
        public DamageRandomValuableEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }

        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                int targetActor = message.targetActor;
                // RunContinuationsAsynchronously stops the code after the await below from running
                // inline inside TrySetResult, so SendResponse does not run within the queued
                // action.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The queued action captures this and fills it only when no valuable is found;
                // that write comes before TrySetResult, so it is in place when the await below
                // reads it.
                string responseMessage = "";
                
                // Wait for the PlayerHealth dictionary to be valid
                var playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                if (playerHealth == null)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE,
                        "Unable to find valuable to damage."
                    );
                    return;
                }

                // Verify the owner
                var photonView = playerHealth.GetComponent<PhotonView>();
                // The health object must belong to the requested actor; a missing view or a
                // different owner fails with the same text as not finding one.
                if (photonView == null || photonView.Owner.ActorNumber != targetActor)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE,
                        "Unable to find valuable to damage."
                    );
                    return;
                }

                CrowdControlMod.ActionQueue.Enqueue(() => 
                {
                    try 
                    {
                        // Find valuables keeping track of unique root objects
                        var colliders = Physics.OverlapSphere(playerHealth.transform.position, 5f);
                        // Collecting roots in a set counts each valuable once, however many
                        // colliders it has, so each valuable has an equal chance. Example: a vase
                        // with three tagged colliders and a statue with one give two entries, not
                        // four.
                        var uniqueObjects = new HashSet<GameObject>();
                        
                        foreach (var col in colliders)
                        {
                            if (col.CompareTag("Phys Grab Object"))
                            {
                                Transform root = col.transform.root;
                                if (root.name.Contains("Valuable"))
                                {
                                    uniqueObjects.Add(root.gameObject);
                                }
                            }
                        }

                        if (uniqueObjects.Count > 0)
                        {
                            // Pick random valuable and break it
                            var valuables = uniqueObjects.ToList();
                            // Unity's integer Range excludes the upper bound, so with 2 valuables
                            // the index is 0 or 1.
                            var index = UnityEngine.Random.Range(0, valuables.Count);
                            var valuableToDestroy = valuables[index];
                            var detector = valuableToDestroy.GetComponent<PhysGrabObjectImpactDetector>();
                            // The detector is looked up on the root; a root without one fails the
                            // request with an empty message.
                            if (detector != null)
                            {
                                detector.BreakHeavy(valuableToDestroy.transform.position);
                                tcs.TrySetResult(true);
                            }
                            else
                            {
                                tcs.TrySetResult(false);
                            }
                        }
                        else
                        {
                            responseMessage = "Unable to find valuable to damage.";
                            tcs.TrySetResult(false);
                        }
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError($"Error damaging valuable: {e}");
                        tcs.TrySetResult(false);
                    }
                });

                // Wait for the action to complete
                bool success = await tcs.Task;
                // The await above returns once the queued action has run, because every path in
                // it, including the catch, sets a result; false maps to failure.
                var status = success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE;

                // Send confirmation
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    status,
                    responseMessage
                );
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogInfo($"Failed to process damage effect: {e}");
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE
                );
            }
        }

        public override CrowdResponse Execute()
        {
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");

            int myPlayerActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // The local player is both sender and target, so the host works on this player's
            // surroundings.
            int targetPlayerActorNumber = myPlayerActorNumber;

            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // The callback completes tcs with whatever status is delivered for request.id.
                RPCCommands.MessageHandler.AddResponder(request.id, (s) =>
                {
                    tcs.SetResult(s);
                });

                // Send RPC to host to handle it
                RPCCommands.MessageHandler.SendMessageToHost(
                    "destroy_random_item",
                    request.id,
                    myPlayerActorNumber,
                    targetPlayerActorNumber
                );

                // Wait for response with timeout
                if(tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    // A status that arrives within SERVER_TIMEOUT is passed through unchanged.
                    var status = tcs.Task.Result;
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(status);
                }
                else
                {
                    // On timeout the answer is STATUS_RETRY rather than failure, so the request
                    // can be tried again; the responder is removed on both branches.
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }
            }
            catch (Exception)
            {
                // Exceptions from registering, sending or waiting all end as failure.
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to destory item.");
            }
        }
    }
}
