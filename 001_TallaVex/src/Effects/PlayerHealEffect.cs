/*
 * Heals the local player through the network host. Execute runs on the requesting side: it
 * resolves the local avatar's owner, registers a responder under the request id and sends a
 * player_heal message with an amount of 100 to the host. It then blocks until the responder gets a
 * status or the server timeout passes. Trigger handles the message where it is delivered, healing
 * on the main thread only when health is below maximum and sending one status back to the sender.
 * The two halves are linked by the message id and the responder table.
 */
using MyBox;
using Photon.Pun;
using MessageHandler = TallaVex.RPCCommands.MessageHandler;
using NetworkMessage = TallaVex.RPCCommands.MessageHandler.NetworkMessage;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerHealEffect : BaseEffect
    {
        public PlayerHealEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public static async Task Trigger(NetworkMessage message)
        {
            try
            {
                // The amount arrives boxed (Execute sends a float), and Convert.ToInt32 rounds it,
                // so 100f becomes 100. A missing key throws to the outer catch, which still
                // answers with failure.
                int amount = Convert.ToInt32(message.payload["amount"]);
                int targetActor = message.targetActor;
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Set inside the queued action before the result, so it is ready when the await
                // below returns.
                string responseMessage = "";
                try
                {
                    // A null result skips the main-thread step and falls through to the failure
                    // response after the inner catch.
                    PlayerHealth playerHealth = await HelperUtils.FindPlayerHealthByAvatarNumber(targetActor);
                    if (playerHealth != null)
                    {
                        // Run on Unity's main thread
                        CrowdControlMod.ActionQueue.Enqueue(() =>
                        {
                            // Get private fields via reflection
                            var type = typeof(PlayerHealth);
                            FieldInfo healthField = type.GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
                            FieldInfo maxHealthField = type.GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);

                            // Get private fields values
                            int health = (int)healthField.GetValue(playerHealth);
                            int maxHealth = (int)maxHealthField.GetValue(playerHealth);
                            // Healing is refused only at exactly full health: health 60 of 100 is
                            // healed, while 100 of 100 is refused with a message.
                            if (maxHealth != health)
                            {
                                // Call HealOther
                                playerHealth.HealOther(amount, true);

                                tcs.TrySetResult(true);
                            }
                            else
                            {
                                responseMessage = "Player is already at full health.";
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
                    CrowdControlMod.mls.LogError($"PlayerHealEffect error: {e}");
                }

                // Send failure response
                MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE);
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError($"Player Heal error: {e.Message}\n{e.StackTrace}");
                // The null-conditional fallbacks keep this answer from throwing again if the
                // message itself is null; the id and sender then become 0.
                MessageHandler.SendResponse(message?.id ?? 0, message?.senderID ?? 0, CrowdResponse.Status.STATUS_FAILURE);
            }
        }

        public override CrowdResponse Execute()
        {
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");
            int localActorID = PhotonNetwork.LocalPlayer.ActorNumber;
            // The target is always the local actor here. The avatar lookup below blocks on its
            // task with .Result and is used only to reach the avatar's PhotonView owner.
            int targetActorID = localActorID;

            // Resolve the player avatar
            PlayerAvatar playerAvatar = HelperUtils.FindPlayerAvatarByNumber(targetActorID).Result;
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
            // The owner's actor number is what the message addresses, and Trigger looks up the
            // PlayerHealth by that number.
            int targetActor = photonView.Owner.ActorNumber;

            // Create completion source for async response
            var completionSource = new TaskCompletionSource<CrowdResponse.Status>();

            // Registered before sending, so a fast reply always finds its responder.
            MessageHandler.AddResponder(request.id, status =>
            {
                completionSource.SetResult(status);
            });

            // Send heal request to the player who owns this avatar
            try
            {
                // Sent as a float and converted back to int by Trigger.
                var healAmount = 100f;

                MessageHandler.SendMessageToHost("player_heal", request.id, localActorID, targetActor, new Dictionary<string, object>
                {
                    { "amount", healAmount },
                });

                // Wait for response with timeout
                // A timeout yields RETRY so that the request can be tried again, and the responder
                // is removed so a late reply is dropped.
                if (!completionSource.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }

                var status = completionSource.Task.Result;
                // The notice shows only on success and is queued to run on the main thread like
                // the other game calls.
                if (status == CrowdResponse.Status.STATUS_SUCCESS)
                {
                    CrowdControlMod.ActionQueue.Enqueue(() =>
                    {
                        MyBox.Singleton<MissionUI>.Instance?.MissionText("CC Healed", Color.green, Color.green, 1);
                    });
                }
                // Removed once the status is in hand, as on the timeout and exception paths.
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(status);
            }
            catch (Exception)
            {
                // Any exception while sending or waiting also removes the responder and reports a
                // failure with a message.
                MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to heal player");
            }
        }
    }
}
