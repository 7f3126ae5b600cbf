/*
 * Revives a dead player through the host, in two halves. Execute runs on the requesting client: it
 * checks that the local avatar's PhotonView is inactive, registers a responder under the request
 * id, sends a "player_revive" message to the host and then blocks until the reply arrives. Trigger
 * handles that message on the receiving side: it looks up the target avatar, queues the revive on
 * the action queue and sends the outcome back under the message id, which completes the waiting
 * responder.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using REPOLib.Modules;

namespace TallaVex.Effects
{
    public class PlayerReviveEffect : BaseEffect
    {
        public PlayerReviveEffect(ControlClient client, CrowdRequest request)
            : base(client, request) { }

        /// <summary>
        /// Each path replies to message.senderID under message.id, with success only when the
        /// queued revive ran without throwing.
        /// </summary>
        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                int targetActor = message.targetActor;
                // RunContinuationsAsynchronously stops the code after the await from running
                // inline on the queue's thread when the revive sets the result.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                PlayerAvatar reviveTarget = await HelperUtils.FindPlayerAvatarByNumber(targetActor, false, false);

                if (reviveTarget == null)
                {
                    RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "Player is not dead.", null);
                    return;
                }

                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    try
                    {

                        reviveTarget.Revive(true);

                        tcs.TrySetResult(true);
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError($"Error reviving player: {e}");
                        tcs.TrySetResult(false);
                    }
                });

                bool result = await tcs.Task;

                RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, result ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, "", null);
                return;
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogInfo($"Failed to revive player: {e}");
                RPCCommands.MessageHandler.SendResponse(message.id, message.senderID, CrowdResponse.Status.STATUS_FAILURE, "", null);
                return;
            }
        }

        public override CrowdResponse Execute()
        {
            bool random = request.code.ToLowerInvariant().Contains("random_");

            var actorNumber = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;

            // Reading .Result makes this lookup synchronous, and a null avatar fails before
            // anything is sent to the host.
            var self = HelperUtils.FindPlayerAvatarByNumber(actorNumber, false, false).Result;

            if (self == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to find player, are they alive?");
            }

            var playerView = self.GetComponent<Photon.Pun.PhotonView>();

            if (playerView == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to find player, are they alive?");
            }

            // An active, enabled PhotonView means the avatar is still alive, so the request is
            // refused locally.
            if (playerView.isActiveAndEnabled)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Player is not dead. Cannot revive the living.");
            }

            var ownerActorNumber = playerView.Owner.ActorNumber;

            var tcs = new TaskCompletionSource<CrowdResponse.Status>();

            // The responder is keyed by request.id, and every exit below removes it again,
            // including the timeout and exception paths.
            RPCCommands.MessageHandler.AddResponder(request.id, s => {
                tcs.SetResult(s);
            });

            try
            {
                RPCCommands.MessageHandler.SendMessageToHost("player_revive", request.id, actorNumber, ownerActorNumber, null);

                // This waits on the calling thread for up to SERVER_TIMEOUT (5000 ms), and no
                // reply within that time gives STATUS_RETRY rather than a failure.
                if (!tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY, "");
                }

                var result = tcs.Task.Result;

                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(result, "");
            }
            catch (Exception)
            {
                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to revive player");
            }
        }
    } // class
} // namespace
