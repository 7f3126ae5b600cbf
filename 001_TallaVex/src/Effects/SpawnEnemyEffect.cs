/*
 * Spawns a stunned Robe enemy in front of a player. Execute sends "spawn_enemy" to the host,
 * naming the local avatar's owner as target, and blocks up to SERVER_TIMEOUT for a status. Trigger
 * finds the target avatar and checks the Photon connection. It then queues the spawn on
 * CrowdControlMod.ActionQueue and returns without waiting, and the queued action itself sends the
 * success or failure response once the enemy is set up.
 */
using System;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;

namespace TallaVex.Effects
{
    public class SpawnEnemyEffect : BaseEffect
    {
        public SpawnEnemyEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }

        public override CrowdResponse Execute()
        {
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");

            int myPlayerActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // .Result blocks until the avatar lookup ends; a null avatar fails with the same text
            // the item effect uses.
            var avatar = HelperUtils.FindPlayerAvatarByNumber(myPlayerActorNumber).Result;
            if (avatar == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Cannot Spawn Items when player is dead!");
            }

            // The target actor is the owner of the avatar's PhotonView rather than the sender
            // number itself.
            int targetPlayerActorNumber = avatar.GetComponent<PhotonView>().Owner.ActorNumber;

            try
            {
                // The responder registered for request.id completes tcs. The message sent next
                // carries an "enemy" value of "robe", which Trigger does not read; Trigger always
                // spawns the Robe prefab.
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                RPCCommands.MessageHandler.AddResponder(request.id, (s) =>
                {
                    tcs.SetResult(s);
                });

                // Send RPC to host to handle it
                RPCCommands.MessageHandler.SendMessageToHost(
                    "spawn_enemy",
                    request.id,
                    myPlayerActorNumber,
                    targetPlayerActorNumber,
                    new System.Collections.Generic.Dictionary<string, object> { { "enemy", "robe" } }
                );

                // Wait for response with timeout
                if (tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    var status = tcs.Task.Result;
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(status);
                }

                // This is reached only on timeout: the responder is removed, and STATUS_RETRY lets
                // the request be tried again.
                RPCCommands.MessageHandler.RemoveResponder(request.id);
                return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
            }
            catch (Exception)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Failed to spawn enemy.");
            }
        }

        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                // A null message returns with only a log entry, because there is no id or sender
                // to answer.
                if (message == null)
                {
                    CrowdControlMod.mls.LogError("SpawnEnemyEffect: Message is null");
                    return;
                }

                var avatar = await HelperUtils.FindPlayerAvatarByNumber(message.targetActor);
                if (avatar == null)
                {
                    CrowdControlMod.mls.LogError("SpawnEnemyEffect: Player not found");
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE
                    );
                    return;
                }

                // The connection check comes after the avatar lookup, so a player that can't be
                // found fails first, even when offline.
                if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom)
                {
                    CrowdControlMod.mls.LogError("SpawnEnemyEffect: Not connected to network or room");
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE
                    );
                    return;
                }

                // Trigger finishes once this is queued; the response is sent from inside the
                // action, so no TaskCompletionSource is needed.
                CrowdControlMod.ActionQueue.Enqueue(() => 
                {
                    try 
                    {
                        string enemyPrefab = "enemies/Enemy - Robe";
                        // Example: an avatar at (0,0,0) facing +z places the enemy at (0,0,2),
                        // looking along -z back at the player.
                        Vector3 spawnPosition = avatar.transform.position + avatar.transform.forward * 2f;
                        Quaternion spawnRotation = Quaternion.LookRotation(-avatar.transform.forward);

                        // Instantiate the enemy through PhotonNetwork
                        var enemyObject = PhotonNetwork.InstantiateRoomObject(
                            enemyPrefab,
                            spawnPosition,
                            spawnRotation
                        );

                        // A null object fails before any component is read.
                        if (enemyObject == null)
                        {
                            CrowdControlMod.mls.LogError("SpawnEnemyEffect: Failed to instantiate enemy");
                            RPCCommands.MessageHandler.SendResponse(
                                message.id,
                                message.senderID,
                                CrowdResponse.Status.STATUS_FAILURE
                            );
                            return;
                        }

                        // Get components from the root GameObject
                        var enemyParent = enemyObject.GetComponent<EnemyParent>();
                        var enemyRobe = enemyObject.GetComponent<EnemyRobe>();
                        var photonView = enemyObject.GetComponent<PhotonView>();

                        // All three components must be on the root object; a partial spawn is
                        // removed with PhotonNetwork.Destroy so that no half-set-up enemy stays in
                        // the room.
                        if (enemyParent == null || enemyRobe == null || photonView == null)
                        {
                            CrowdControlMod.mls.LogError("SpawnEnemyEffect: Enemy missing required components");
                            if (enemyObject != null)
                            {
                                PhotonNetwork.Destroy(enemyObject);
                            }
                            RPCCommands.MessageHandler.SendResponse(
                                message.id,
                                message.senderID,
                                CrowdResponse.Status.STATUS_FAILURE
                            );
                            return;
                        }

                        // Add to enemy director list
                        if (EnemyDirector.instance != null)
                        {
                            // The enemy is added to the director's enemiesSpawned list only when a
                            // director instance exists; the timer reset and the stun still run
                            // when it doesn't.
                            EnemyDirector.instance.enemiesSpawned.Add(enemyParent);
                        }

                        // Reset spawn timer
                        enemyParent.SpawnedTimerReset();

                        // Set enemy state through PhotonView RPC
                        photonView.RPC("UpdateStateRPC", RpcTarget.All, EnemyRobe.State.Stun);

                        // Success is sent only after the UpdateStateRPC call to all clients has
                        // put the enemy in EnemyRobe.State.Stun.
                        RPCCommands.MessageHandler.SendResponse(
                            message.id,
                            message.senderID,
                            CrowdResponse.Status.STATUS_SUCCESS
                        );
                    }
                    catch (Exception e)
                    {
                        // Any exception in the queued action is logged with its stack trace and
                        // answered as failure.
                        CrowdControlMod.mls.LogError($"SpawnEnemyEffect action error: {e.Message}\n{e.StackTrace}");
                        RPCCommands.MessageHandler.SendResponse(
                            message.id,
                            message.senderID,
                            CrowdResponse.Status.STATUS_FAILURE
                        );
                    }
                });
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogError($"SpawnEnemyEffect error: {e.Message}\n{e.StackTrace}");
                // The ?. and ?? 0 keep this reply from throwing when message is null.
                RPCCommands.MessageHandler.SendResponse(
                    message?.id ?? 0,
                    message?.senderID ?? 0,
                    CrowdResponse.Status.STATUS_FAILURE
                );
            }
        }
    }
}
