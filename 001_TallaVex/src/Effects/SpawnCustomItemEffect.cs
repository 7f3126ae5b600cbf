/*
 * Spawns a bread or milk item near a player. Execute takes the item name from the request code and
 * checks that the local avatar and its view exist. It sends "spawn_custom" with an "item" payload
 * to the host, naming the avatar's owner as target, and waits up to SERVER_TIMEOUT; a success
 * queues an on-screen "CC Spawned" text. Trigger reads the same "item" key, finds the target
 * avatar, queues SpawnItem with the avatar's transform, and awaits its result before replying
 * through SendResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Random = System.Random;
using UnityEngine;

namespace TallaVex.Effects
{
    public class SpawnCustomItemEffect : BaseEffect
    {
        public SpawnCustomItemEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }
        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                int targetActor = message.targetActor;
                // The item name travels as a payload value, and Convert.ToString turns it back
                // into a string before the spawn.
                var item = Convert.ToString(message.payload["item"]);
                
                // Wait for the PlayerAvatar dictionary to be valid
                var avatar = await HelperUtils.FindPlayerAvatarByNumber(targetActor);
                if (avatar == null)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE,
                        "Unable to find player."
                    );
                    return;
                }

                // Create a task to track when the action is complete
                var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    
                // Queue the spawn action with completion tracking
                CrowdControlMod.ActionQueue.Enqueue(() => 
                {
                    try 
                    {
                        // SpawnItem spawns at once on this main-thread action and tells whether the
                        // item appeared.
                        completionSource.TrySetResult(SpawnItem(item, avatar.transform.position, avatar.transform.forward, avatar.transform.rotation));
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogInfo($"Failed to spawn item: {e}");
                        completionSource.TrySetResult(false);
                    }
                });

                // Wait for the spawn to complete
                bool success = await completionSource.Task;
                // The await above resumes outside the queued action because the source was created
                // with RunContinuationsAsynchronously; every path in the action sets a result, so
                // the await ends once the action has run.
                var status = success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE;
    
                // Send confirmation
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    status
                );
            }
            catch (Exception e)
            {
                CrowdControlMod.mls.LogInfo($"Failed to process spawn data: {e}");
                RPCCommands.MessageHandler.SendResponse(
                    message.id,
                    message.senderID,
                    CrowdResponse.Status.STATUS_FAILURE
                );
            }
        }

        public override CrowdResponse Execute()
        {
            var status = CrowdResponse.Status.STATUS_SUCCESS;
            var message = "";
    
            // Only the second underscore-separated segment is used: "spawn_Bread" and
            // "spawn_Bread_x" both give "Bread", and a code with no underscore gives an empty
            // item, which fails here.
            string item = request.code.Split('_').Length > 1 ? request.code.Split('_')[1] : string.Empty;
            if (string.IsNullOrEmpty(item))
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid item code");
            }
            
            bool isRandom = request.code.ToLowerInvariant().Contains("random_");
            
            int myPlayerActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // .Result blocks the request thread until the avatar lookup finishes; a null avatar is
            // reported as the player being dead.
            var avatar = HelperUtils.FindPlayerAvatarByNumber(myPlayerActorNumber).Result;
            if (avatar == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Cannot Spawn Items when player is dead!");
            }
            // The avatar's own view field: this runs on the request thread, where GetComponent can't.
            var photonView = avatar.photonView;
            if (photonView == null)
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Cannot Spawn Items when player is dead!");
            }
            
            // The target actor is read from the owner of the avatar's view rather than reused from
            // the sender number.
            int targetPlayerActorNumber = photonView.Owner.ActorNumber;
    
            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // The responder is keyed by GetReqID(), and the same value is sent to the host, so
                // the reply and RemoveResponder use one id.
                RPCCommands.MessageHandler.AddResponder(request.GetReqID(), (s) =>
                {
                    tcs.SetResult(s);
                });
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    {"item", item}
                };
                
                // Send RPC to host to handle it
                RPCCommands.MessageHandler.SendMessageToHost(
                    "spawn_custom",
                    request.GetReqID(),
                    myPlayerActorNumber,
                    targetPlayerActorNumber,
                    data
                );
                
                // Wait for response with timeout
                if(tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    status = tcs.Task.Result;
                }
                else
                {
                    // A timed-out wait becomes STATUS_RETRY; the status then decides below whether
                    // the spawn text is shown.
                    status = CrowdResponse.Status.STATUS_RETRY;
                }
                // Removed on the reply, the timeout and the exception paths.
                RPCCommands.MessageHandler.RemoveResponder(request.GetReqID());
            }
            catch (Exception)
            {
                RPCCommands.MessageHandler.RemoveResponder(request.GetReqID());
                status = CrowdResponse.Status.STATUS_FAILURE;
                message = "Failed to spawn item";
            }

            // Only a success reported by the host queues the mission text, and the ?. skips it
            // when no MissionUI instance exists.
            if (status == CrowdResponse.Status.STATUS_SUCCESS)
            {
                CrowdControlMod.ActionQueue.Enqueue(() =>
                {
                    MyBox.Singleton<MissionUI>.Instance?.MissionText(
                        "CC Spawned " + item,
                        Color.green,
                        Color.green,
                        1f
                    );
                });
            }

            return CreateResponse(status, message);
        }

        /// <summary>
        /// Runs on the main thread, in Trigger's queued action, and returns whether the item was
        /// spawned.
        /// </summary>
        public static bool SpawnItem(string item, Vector3 playerPosition, Vector3 playerForward, Quaternion rotation)
        {
            bool success = false;
            try
            {
                // The item goes 1 unit ahead unless something lies within 1.5 units in front, in
                // which case it goes 1 unit behind. Example: a player at (0,0,0) facing +z with a
                // wall at z=1.2 gives (0,0,-1); with nothing ahead it gives (0,0,1).
                float distance = 1f;
                if (Physics.Raycast(playerPosition, playerForward, out RaycastHit hit, distance + 0.5f))
                {
                    distance = -1f;
                }
                Vector3 spawnPosition = playerPosition + playerForward * distance;

                // Add raycast check to ground the item
                if (Physics.Raycast(spawnPosition + Vector3.up * 2f, Vector3.down, out RaycastHit hitInfo, 10f))
                {
                    // The downward cast starts 2 units above the chosen spot and runs 10 units, so
                    // it finds ground down to 8 units below that spot; on a miss the ungrounded
                    // position is kept.
                    spawnPosition = hitInfo.point + (Vector3.up * 0.1f); // Small offset above ground
                }

                // Create a proper identity rotation
                Quaternion validRotation = Quaternion.identity;

                // The comparison is exact and case-sensitive: only "Bread" spawns "BreadGroup",
                // and any other name, such as "bread" or "Milk", spawns "MilkGroup".
                // InstantiateRoomObject creates a networked room object rather than one owned by a
                // player.
                GameObject spawnedObject = item == "Bread"
                    ? PhotonNetwork.InstantiateRoomObject("BreadGroup", spawnPosition, validRotation)
                    : PhotonNetwork.InstantiateRoomObject("MilkGroup", spawnPosition, validRotation);
                success = spawnedObject != null;
            }
            catch (Exception e)
            {
                // Any exception is logged and leaves success false, so the caller reports failure.
                CrowdControlMod.mls.LogInfo($"Failed to spawn item: {e}");
            }

            return success;
        }
    }
}
