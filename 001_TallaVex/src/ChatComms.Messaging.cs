/*
 * Carries mod commands between peers as tagged JSON sent through the text chat RPC. SendMessage
 * builds a dictionary of fixed fields plus key-value arguments, records the id as pending,
 * serializes it and queues a compressed send. ProcessMessage routes incoming JSON by its type
 * field. Commands run the host-side action, and the host queues a RSP carrying the same id and
 * tag. Broadcasts run on each receiver, and the host answers some of them; responses are matched
 * against pending ids and handed to a registered responder. Sends and several actions go through
 * PriroTiaMod.ActionQueue, so their order in that queue decides what a response reports.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Rendering;
using static UnityEngine.Object;
using Object = UnityEngine.Object;
using System.Reflection.Emit;
using static UnityEngine.UI.GridLayoutGroup;
using static UnityEngine.UI.Selectable;

namespace TallaVex
{
    public partial class ChatComms
    {
        // Single convenience method for sending messages
        public static void SendMessage(string cmd, string type, int id, params object[] args)
        {

            // Nothing is sent unless the tavern name ends with " [CC]". This check runs before the
            // id is recorded, so a skipped send leaves no pending id behind.
            if (!GameStatus.Instance.tavernName.Value.ToString().EndsWith(" [CC]")) return;

            // The four fixed fields go in first, so an argument pair using the key cmd, type, id
            // or tag replaces them.
            var message = new Dictionary<string, object>
            {
                { "cmd", cmd },
                { "type", type },
                { "id", id },
                { "tag", "_CC" }
            };

            // additional arguments as key-value pairs
            pendingRequestIDs.Add(id.ToString());
            // The id is recorded as pending before the arguments are checked. ProcessResponse only
            // acts on responses whose id is in this set.
            if (args != null && args.Length > 0)
            {
                // Arguments alternate key then value, e.g. ("vip", true, "viewerName", name) adds
                // vip=true and viewerName=name. An odd count such as three items throws here,
                // after the id was already added to the pending set.
                if (args.Length % 2 != 0)
                {
                    throw new ArgumentException("Arguments must be in key-value pairs.");
                }

                for (int i = 0; i < args.Length; i += 2)
                {
                    // Keys are taken through ToString, so any object can serve as a key, and a
                    // repeated key keeps its last value.
                    string key = args[i].ToString();
                    object value = args[i + 1];
                    message[key] = value; // Add or overwrite fields
                }
            }

            // Serialize to JSON
            string jsonMessage = JsonConvert.SerializeObject(message, jsonSettings);

            // Enqueue the message
            PriroTiaMod.ActionQueue.Enqueue(() =>
            {
                // Serialization already happened above, so the queued action only compresses and
                // sends the finished string.
                TextChat.Instance.SendMessageServerRpc(CompressAndEncode(jsonMessage));
            });

        }

        // Central method to process incoming messages
        public static void ProcessMessage(string message, string playerName)
        {
            // Any exception thrown while parsing or dispatching is logged together with the raw
            // text and is not rethrown.
            try
            {
                // The text is parsed as JSON directly, so callers must pass it already decoded
                // with DecodeAndDecompress.
                if(string.IsNullOrEmpty(message))
                {
                    PriroTiaMod.mls.LogError($"Received null or empty message from {playerName}");
                    return;
                }

                // Attempt to parse the message as JSON
                var jsonMessage = JsonConvert.DeserializeObject<JsonMessage>(message, jsonSettings);

                // Ensure that jsonMessage and cmd are not null
                if (jsonMessage == null || jsonMessage.cmd == null)
                {
                    PriroTiaMod.mls.LogWarning($"Received malformed message from {playerName}: {message}");
                    return;
                }

                // Only the type codes CMD, RSP and BST are handled. A message that has a cmd but
                // any other type is logged and dropped.
                switch (jsonMessage.type)
                {
                    case "CMD":
                        ProcessCommand(jsonMessage, playerName);
                        break;
                    case "RSP":
                        ProcessResponse(jsonMessage, playerName);
                        break;
                    case "BST":
                        ProcessBroadcast(jsonMessage, playerName);
                        break;
                    default:
                        PriroTiaMod.mls.LogWarning($"Unknown message type from {playerName}: {jsonMessage.cmd}");
                        break;
                }
            }
            catch (Exception ex)
            {
                PriroTiaMod.mls.LogError($"Error processing message: {ex.Message} {message}");
            }
        }

        /// <summary>
        /// Runs the requested command and, on the host only, queues a RSP with the incoming id and
        /// tag so the sender's ProcessResponse can match it. Host-only commands return early on
        /// clients, so a client neither acts nor answers. An exception inside a case sets
        /// STATUS_FAILURE, and so does an unknown cmd.
        /// </summary>
        private static void ProcessCommand(JsonMessage jsonMessage, string playerName)
        {
            string responseStatus = "STATUS_SUCCESS";
            string responseMessage = "";
            
            switch (jsonMessage.cmd)
            {
                case "SpawnCustomer":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        // Arguments come from the message's extra fields through GetProperty,
                        // which yields a default value for a missing key instead of throwing.
                        bool isVIP = jsonMessage.GetProperty<bool>("vip");
                        string viewerName = jsonMessage.GetProperty<string>("viewerName");
                        CrowdDelegates.SpawnCustomer_Host(false, isVIP, viewerName);
                    }
                    catch (Exception) 
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;

                case "ChangeTime":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        float hours = jsonMessage.GetProperty<float>("hours");
                        CrowdDelegates.ChangeTime_Host(false, hours);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;

                case "SpawnEnemy":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        Vector3 spawnPosition = jsonMessage.GetProperty<Vector3>("position");
                        string enemyName = jsonMessage.GetProperty<string>("name");
                        string viewerName = jsonMessage.GetProperty<string>("viewerName");
                        CrowdDelegates.SpawnEnemy_Host(false, spawnPosition, viewerName, enemyName);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;

                case "SpawnItem":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        Vector3 spawnPosition = jsonMessage.GetProperty<Vector3>("position");
                        Vector3 forwardDir = jsonMessage.GetProperty<Vector3>("forward");
                        Quaternion rotation = jsonMessage.GetProperty<Quaternion>("rotation");
                        // The item id comes from the fixed itemID field, not from the extra
                        // fields.
                        CrowdDelegates.SpawnItem_Host(false, spawnPosition, forwardDir, rotation, jsonMessage.itemID);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;

                case "SpawnMess":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        Vector3 spawnPosition = jsonMessage.GetProperty<Vector3>("position");
                        string mess = jsonMessage.GetProperty<string>("mess");
                        CrowdDelegates.SpawnMess_Host(false, spawnPosition, mess);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;

                case "ClearMess":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        CrowdDelegates.CleanMess_Host(false);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                        responseMessage = "Failed to clean any messes.";
                    }

                    break;

                case "BreakFurniture":
                    try
                    {
                        if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                        CrowdDelegates.BreakFurniture_Host(false);
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                        responseMessage = "Unable to break any furniture.";
                    }
                    break;

                case "TurnOutLights":
                    try
                    {
                        // The lights are switched off on every receiver, host or client. The work
                        // is queued, so it runs later rather than inside this call, and the catch
                        // below does not see its exceptions.
                        PriroTiaMod.ActionQueue.Enqueue(() =>
                        {
                            CrowdDelegates.TurnOutLights_All();

                            if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

                            // This lambda shares responseStatus with the queued response below, so
                            // a failure set here is the status that response sends.
                            if (!PriroTiaMod.lightsOut)
                            {
                                responseMessage = "Unable to turn out the lights.";
                                responseStatus = "STATUS_FAILURE";
                            }
                        });
                    }
                    catch (Exception)
                    {
                        responseStatus = "STATUS_FAILURE";
                    }
                    break;
                default:
                    PriroTiaMod.mls.LogWarning($"Unknown command: {jsonMessage.cmd}");
                    responseStatus = "STATUS_FAILURE";
                    break;
            }

            // Clients stop here for every command, including TurnOutLights and unknown ones.
            if (!CrowdDelegates.IsHost()) return; // We don't care about Spawn Responses on Clients

            // Send response
            var responseMessage2 = new JsonMessage
            {
                type = "RSP",
                cmd = jsonMessage.cmd,
                id = jsonMessage.id,
                status = responseStatus,
                tag = jsonMessage.tag
            };


            // Queued after a command's own queued action, so its status is read once that has run.
            PriroTiaMod.ActionQueue.Enqueue(() =>
            {
                // The status is read again here because the initializer above copied
                // responseStatus before any queued command action had run.
                responseMessage2.status = responseStatus;
                // This is serialized without jsonSettings, but the Ignore attributes on
                // JsonMessage still leave out null fields.
                string jsonResponse = JsonConvert.SerializeObject(responseMessage2, Formatting.Indented);
                TextChat.Instance.SendMessageServerRpc(CompressAndEncode(jsonResponse));
            });
        }

        /// <summary>
        /// Handles commands that every receiving peer runs. The cases that return (SendUIMessage,
        /// LightsOn, ServerFog, HypeTrain) never answer. The cases that break reach the response
        /// step, which only the host takes. As an async void method, it returns to ProcessMessage
        /// at the first await in FlipTables, and the rest of the method, including the response,
        /// continues once that task completes.
        /// </summary>
        private static async void ProcessBroadcast(JsonMessage jsonMessage, string playerName)
        {
            string responseStatus = "STATUS_SUCCESS";
            string responseMessage = "";

            switch (jsonMessage.cmd)
            {
                case "SendUIMessage":

                    // Without a soundFX field, the message is shown through the one-argument
                    // overload.
                    if (jsonMessage.soundFX == null)
                    {
                        CrowdDelegates.SendUIMessage(jsonMessage.msg);
                        return;
                    }

                    CrowdDelegates.SendUIMessage(jsonMessage.msg, jsonMessage.soundFX);
                    return;
                case "LightsOn":
                    CrowdDelegates.TurnOnLights();
                    return;

                case "ServerFog":
                    // A missing duration deserializes as 0, so a missing, zero or negative
                    // duration does nothing.
                    if(jsonMessage.duration > 0) CrowdDelegates.TurnOnFog(jsonMessage.duration);
                    return;

                case "HypeTrain":
                    // A new instance is created and its asset bundle loaded on each hype train
                    // broadcast before the train runs.
                    var crowdDelegatesInstance = new CrowdDelegates();
                    crowdDelegatesInstance.LoadAssetsFromBundle();

                    ulong steamID = jsonMessage.GetProperty<ulong>("steamID");
                    CrowdRequest.SourceDetails sourceDetails = jsonMessage.GetProperty<CrowdRequest.SourceDetails>("sourceDetails");

                    crowdDelegatesInstance.ExecuteHypeTrain(steamID, sourceDetails);
                    return;

                case "FlipTables":
                    if (CrowdDelegates.IsHost())
                    {
                        // On the host the result decides the response status; clients run the same
                        // flip and ignore the result.
                        bool status = await CrowdDelegates.FlipTables_All();
                        if(!status)
                        {
                            responseMessage = "Unable to flip any tables";
                            responseStatus = "STATUS_FAILURE";
                        }
                    }
                    else await CrowdDelegates.FlipTables_All();

                    break;

                case "NetworkSpawn":
                    // The host skips the mapping update but still reaches the response step below.
                    if (CrowdDelegates.IsHost()) break;

                    PriroTiaMod.ActionQueue.Enqueue(() =>
                    {

                        // netId arrives as a string and is parsed here. A value that is not an int
                        // leaves the map unchanged.
                        string netIdStr = jsonMessage.GetProperty<string>("netId");
                        string viewerName = jsonMessage.GetProperty<string>("viewerName");

                        if (!int.TryParse(netIdStr, out int netId)) return;

                        // Receiving the same netId again replaces its viewer name.
                        if (PriroTiaMod.netIdToViewerName.ContainsKey(netId))
                        {
                            PriroTiaMod.netIdToViewerName[netId] = viewerName;
                        }
                        else
                        {
                            PriroTiaMod.netIdToViewerName.Add(netId, viewerName);
                        }

                    });
                    
                    break;

                default:
                    PriroTiaMod.mls.LogWarning($"Unknown broadcast command: {jsonMessage}");
                    break;
            }

            // Clients never answer. The host also skips id 0, which is the value id takes when the
            // field is absent.
            if (!CrowdDelegates.IsHost() || jsonMessage.id == 0) return;

            // Send response
            var commandResponse = new JsonMessage
            {
                type = "RSP",
                cmd = jsonMessage.cmd,
                id = jsonMessage.id,
                status = responseStatus,
                tag = jsonMessage.tag
            };

            // Unlike ProcessCommand, the status is fixed when the response is serialized; for
            // FlipTables it is already final because the await above has completed.
            string jsonResponse = JsonConvert.SerializeObject(commandResponse, Formatting.Indented);
            PriroTiaMod.ActionQueue.Enqueue(() =>
            {
                TextChat.Instance.SendMessageServerRpc(CompressAndEncode(jsonResponse));
            });
        }

        /// <summary>
        /// Delivers a response to the responder registered for its id, but only when this peer
        /// recorded that id as pending.
        /// </summary>
        private static void ProcessResponse(JsonMessage jsonMessage, string playerName)
        {
            switch (jsonMessage.cmd)
            {
                case "SpawnMess":
                case "SpawnEnemy":
                case "SpawnItem":
                case "SpawnCustomer":
                case "BreakFurniture":
                case "ClearMess":
                case "TurnOutLights":
                case "FlipTables":
                    // Remove succeeds once per id, so a repeated response, or one for a request
                    // this peer never sent, is ignored. The id leaves the pending set even if a
                    // later check fails.
                    if(pendingRequestIDs.Remove(jsonMessage.id.ToString()))
                    {
                        // Validate ID
                        if (!int.TryParse(jsonMessage.id.ToString(), out int responseID))
                        {
                            PriroTiaMod.mls.LogWarning($"Invalid message ID: {jsonMessage}");
                            break;
                        }
                            

                        // Validate Status
                        if (!Enum.TryParse(jsonMessage.status, out CrowdResponse.Status statusEnum))
                        {
                            // Reached when the status text does not parse by name into
                            // CrowdResponse.Status; the responder is then skipped.
                            PriroTiaMod.mls.LogWarning($"Invalid status: {jsonMessage}");
                            break;
                        }

                        // Validate Responder
                        if (!rspResponders.TryGetValue(responseID, out var responder))
                        {
                            // A responder stays registered after it is called; RemoveResponder is
                            // what drops it.
                            PriroTiaMod.mls.LogWarning($"No responder for message ID: {jsonMessage}");
                            break;
                        }

                        // All good, lets send back the response
                        try
                        {
                            // An exception from the responder is logged, so later responses are
                            // still processed.
                            responder(statusEnum);
                        }
                        catch (Exception ex)
                        {
                            PriroTiaMod.mls.LogWarning($"Error processing response for message ID. {jsonMessage}");
                            PriroTiaMod.mls.LogError(ex);
                        }
                    }

                    break;
                
                // Responses to these commands are accepted and ignored.
                case "SendUIMessage":
                case "NetworkSpawn":
                    break; // We don't care about Responses

                default:
                    PriroTiaMod.mls.LogWarning($"Unknown response command: {jsonMessage}");
                    break;
            }

        }
    }
}
