/*
 * Applies one stat upgrade to a player. Execute maps the second segment of the request code to a
 * display label and sends "upgrade_player" with an "upgrade" payload to the host, naming itself as
 * target. It waits up to SERVER_TIMEOUT and, on success, queues a "CC Upgraded" text. Trigger
 * reads the same key, finds the target avatar, and reads its steamID field by reflection. It then
 * queues a call to the matching PunManager upgrade method with that ID and awaits the result
 * before replying through SendResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System.Threading.Tasks;
using HarmonyLib;
using MyBox;

namespace TallaVex.Effects
{
    public class UpgradePlayerEffect : BaseEffect
    {
        public UpgradePlayerEffect(ControlClient client, CrowdRequest request) : base(client, request)
        {
        }

        public static async Task Trigger(RPCCommands.MessageHandler.NetworkMessage message)
        {
            try
            {
                string upgradeType = Convert.ToString(message.payload["upgrade"]);

                // Wait for the PlayerAvatar dictionary to be valid
                var avatar = await HelperUtils.FindPlayerAvatarByNumber(message.targetActor);
                if (avatar == null)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE
                    );
                    return;
                }

                // The lookup covers public and non-public instance fields, so steamID is found
                // whatever its access level; a missing field or a null value fails before anything
                // is queued.
                var steamIDField = typeof(PlayerAvatar).GetField("steamID", 
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                if (steamIDField == null || steamIDField.GetValue(avatar) == null)
                {
                    RPCCommands.MessageHandler.SendResponse(
                        message.id,
                        message.senderID,
                        CrowdResponse.Status.STATUS_FAILURE
                    );
                    return;
                }

                // The ID is turned into a string once, outside the queued action, which captures
                // it.
                string steamID = steamIDField.GetValue(avatar).ToString();

                // Create a task to track when the action is complete
                var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    
                // Queue the upgrade action with completion tracking
                CrowdControlMod.ActionQueue.Enqueue(() => 
                {
                    try 
                    {
                        // A null PunManager instance shows up only when the chosen action runs;
                        // the resulting NullReferenceException is caught below and reported as
                        // failure.
                        var punManager = MyBox.Singleton<PunManager>.Instance;
                        bool upgradeApplied = false;
                        // These keys are the same nine as in Execute's label table, and each maps
                        // to one PunManager method taking the steamID; for example, "grabstrength"
                        // calls UpgradePlayerGrabStrength.
                        var upgradeActions = new Dictionary<string, Action> {
                            {"energy", () => {punManager.UpgradePlayerEnergy(steamID);}},
                            {"health", () => {punManager.UpgradePlayerHealth(steamID);}},
                            {"map", () => {punManager.UpgradeMapPlayerCount(steamID);}},
                            {"jump", () => {punManager.UpgradePlayerExtraJump(steamID);}},
                            {"grabrange", () => {punManager.UpgradePlayerGrabRange(steamID);}},
                            {"grabstrength", () => {punManager.UpgradePlayerGrabStrength(steamID);}},
                            {"sprint", () => {punManager.UpgradePlayerSprintSpeed(steamID);}},
                            {"throw", () => {punManager.UpgradePlayerThrowStrength(steamID);}},
                            {"tumble", () => {punManager.UpgradePlayerTumbleLaunch(steamID);}}
                        };
                        // The type is lowercased first, so "Sprint" and "sprint" both run
                        // UpgradePlayerSprintSpeed; an unknown type is logged and fails without
                        // calling PunManager.
                        if (upgradeActions.TryGetValue(upgradeType.ToLower(), out var upgradeAction)) {
                            upgradeAction();
                            completionSource.TrySetResult(true);
                        } else {
                            CrowdControlMod.mls.LogError($"Unknown upgrade type: {upgradeType}");
                            completionSource.TrySetResult(false);
                        }
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError($"Error applying upgrade: {e.Message}");
                        completionSource.TrySetResult(false);
                    }
                });

                // Wait for the upgrade to complete
                bool success = await completionSource.Task;
                // The await above resumes outside the queued action because of
                // RunContinuationsAsynchronously; every path in the action sets a result, so it
                // ends once the action has run.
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
                CrowdControlMod.mls.LogError($"Player upgrade error: {e.Message}");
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
            // The local player is both sender and target, so the upgrade applies to this player.
            int targetPlayerActorNumber = myPlayerActorNumber;

            // Extract upgrade type from request.code
            string upgradeType = request.code.Split('_').Length > 1 ? request.code.Split('_')[1] : string.Empty;
            // Only the second underscore-separated segment is read: "upgrade_grabrange" gives
            // "grabrange", labelled "Pick-up Range" below; a code with no underscore gives an
            // empty type and fails here.
            if (string.IsNullOrEmpty(upgradeType))
            {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid upgrade type");
            }

            string upgrade;
            var upgradeTypeDict = new Dictionary<string, string> {
                {"energy", "Energy"},
                {"health", "Health"},
                {"map", "Map Power"},
                {"jump", "Jumps"},
                {"grabrange", "Pick-up Range"},
                {"grabstrength", "Strength"},
                {"sprint", "Sprint Speed"},
                {"throw", "Throw Power"},
                {"tumble", "Tumble Distance"}
            };
            // Unlike Trigger's lookup, this one is case-sensitive, so only lowercase types pass;
            // an unknown type fails before any message is sent.
            if(!upgradeTypeDict.TryGetValue(upgradeType, out upgrade)) {
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Invalid upgrade type");
            }

            try
            {
                var tcs = new TaskCompletionSource<CrowdResponse.Status>();
                // The responder is keyed by request.id, the same id that is sent to the host and
                // removed on both wait branches.
                RPCCommands.MessageHandler.AddResponder(request.id, (s) =>
                {
                    tcs.SetResult(s);
                });

                // Send RPC to host to handle it
                RPCCommands.MessageHandler.SendMessageToHost(
                    "upgrade_player",
                    request.id,
                    myPlayerActorNumber,
                    targetPlayerActorNumber,
                    new Dictionary<string, object>
                    {
                        {"upgrade", upgradeType}
                    }
                );

                // Wait for response with timeout
                if(tcs.Task.Wait(CrowdDelegates.SERVER_TIMEOUT))
                {
                    // A status that arrives within SERVER_TIMEOUT is passed through; the label
                    // worked out above is used only for the on-screen text.
                    var status = tcs.Task.Result;
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
            
                    // If status is success, show message on UI
                    if (status == CrowdResponse.Status.STATUS_SUCCESS)
                    {
                        // The text is queued only for STATUS_SUCCESS, and the ?. skips it when no
                        // MissionUI instance exists.
                        CrowdControlMod.ActionQueue.Enqueue(() => {
                            MyBox.Singleton<MissionUI>.Instance?.MissionText(
                                "CC Upgraded " + upgrade,
                                Color.green,
                                Color.green,
                                1f
                            );
                        });
                    }
            
                    return CreateResponse(status);
                }
                else
                {
                    // On timeout the request is answered STATUS_RETRY rather than failure.
                    RPCCommands.MessageHandler.RemoveResponder(request.id);
                    return CreateResponse(CrowdResponse.Status.STATUS_RETRY);
                }
            }
            catch (Exception)
            {
                // Exceptions from registering, sending or waiting end as failure with a fixed
                // message.
                return CreateResponse(CrowdResponse.Status.STATUS_FAILURE, "Unable to update haul goal.");
            }
        }
    }
}
