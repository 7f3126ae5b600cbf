/*
 * Deals 25 damage to the local player through the network host, as the counterpart of
 * PlayerHealEffect. Execute refuses while Invincible runs, resolves the owner of the local avatar
 * and registers a responder for the request id. It then sends player_hurt to the host and waits up
 * to the server timeout. Trigger, on the side that gets the message, reads the target's private
 * health by reflection on the main thread. It applies damage only when the player would keep at
 * least 1 health, then sends one status back to the sender.
 */
using BepInEx.Logging;
using MyBox;
using Photon.Pun;
using MessageHandler = TallaVex.RPCCommands.MessageHandler;
using NetworkMessage = TallaVex.RPCCommands.MessageHandler.NetworkMessage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerHurtEffect : BaseEffect
    {
        public PlayerHurtEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public static async Task Trigger(NetworkMessage message)
        {
            try
            {
                // Convert.ToInt32 turns the boxed float 25 from Execute into 25. A missing amount
                // key lands in the outer catch.
                int amount = Convert.ToInt32(message.payload["amount"]);
                int targetActor = message.targetActor;
                // Filled only when the hurt is refused, and read after the await below.
                string responseMessage = "";
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                try
                {
                    PlayerHealth playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                    // Without a PlayerHealth for the actor, the code falls through to the plain
                    // failure response below.
                    if (playerHealth != null)
                    {
                        // Run on Unity's main thread
                        CrowdControlMod.ActionQueue.Enqueue(() =>
                        {
                            // This catch sets the completion source if reflection or HurtOther
                            // throws, so the await below still finishes.
                            try
                            {
                                // Get private field via reflection
                                FieldInfo healthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
                                // Get private field value
                                int health = (int)healthField.GetValue(playerHealth);
                                // The hit must leave at least 1 health. With an amount of 25,
                                // health 26 leaves 1 and is allowed, while health 25 leaves 0 and
                                // is refused, which is why the message asks for 26.
                                if (health - amount >= 1)
                                {
                                    // Call HurtOther
                                    playerHealth.HurtOther(amount, playerHealth.transform.position, false, -1);

                                    tcs.TrySetResult(true);

                                }
                                else
                                {
                                    responseMessage = "Player requires at least 26 health.";
                                    tcs.TrySetResult(false);
                                }
                            }
                            catch (Exception e)
                            {
                                CrowdControlMod.mls.LogError($"Error healing player: {e}");
                                tcs.TrySetResult(false);
                            }
                        });

                        // Wait for the main thread to finish
                        bool success = await tcs.Task;
                        MessageHandler.SendResponse(message.id, message.senderID, success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, responseMessage);
                        return;
                    }
                }
                catch (Exception e)
                {
                    CrowdControlMod.mls.LogError($"PlayerHurtEffect error: {e}");
                }

                // Send failure response
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError($"Player Hurt error: {e.Message}\n{e.StackTrace}");
                // If the message were null, the id and sender fall back to 0 rather than throwing
                // again.
                MessageHandler.SendResponse(message?.id ?? 0, message?.senderID ?? 0, CrowdResponse.Status.STATUS_FAILURE);
            }
        }

        public override CrowdResponse Execute()
        {
            bool fromRand = request.code.ToLowerInvariant().Contains("random_");
            int localActorID = PhotonNetwork.LocalPlayer.ActorNumber;

            // Invincible blocks the hurt with a failure and an empty message before any lookup or
            // network traffic.
            if (TimedThread.isRunning(TimedType.INVINCIBLE))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "");

            // Always target local player for hurt effect
            // Resolve the player avatar
            PlayerAvatar playerAvatar = HelperUtils.FindPlayerAvatarByNumber(localActorID).Result;
            // The lookup above blocks on its task with .Result, and a null avatar ends the request
            // here.
            if (playerAvatar == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to find player avatar");
            }

            // Get the PhotonView from the avatar to find its owner
            PhotonView photonView = playerAvatar.GetComponent<PhotonView>();
            if (photonView == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to get PhotonView");
            }
            int targetActor = photonView.Owner.ActorNumber;

            // Create completion source for async response
            var completionSource = new TaskCompletionSource<CrowdResponse.Status>();

            // Registered before the message goes out, so the reply cannot arrive without a
            // responder.
            MessageHandler.AddResponder(request.id, status =>
            {
                completionSource.SetResult(status);
            });

            // Send hurt request to the player who owns this avatar
            try
            {
                // A float goes out in the payload, and Trigger converts it to int.
                var hurtAmount = 25f;

                MessageHandler.SendMessageToHost("player_hurt", request.id, localActorID, targetActor, new Dictionary<string, object>
                {
                    { "amount", hurtAmount },
                });

                // Wait for response with timeout
                // On timeout the responder is dropped and RETRY is returned.
                if (!completionSource.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }

                var status = completionSource.Task.Result;
                if (status == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    // The damage notice is shown only on success and is queued for the main
                    // thread.
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        MyBox.Singleton<MissionUI>.Instance?.MissionText("CC Damage Taken", Color.red, Color.red, 1);
                    });
                }
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(status);
            }
            catch (Exception)
            {
                // On an exception the responder is removed as on the other paths, and a failure
                // with a message is returned.
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to hurt player");
            }
        }
    }
}
