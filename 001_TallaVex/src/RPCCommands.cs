/*
 * Relays effect requests and their responses between players over a single Photon view that every
 * client creates with the same fixed view ID. Outgoing requests are checked for network readiness,
 * recorded as pending by ID, queued, and sent one per frame from Update as a JSON string by RPC.
 * Only the master client dispatches command types to effect triggers. Responses are broadcast to
 * all clients, and each client keeps only those whose senderID is its own actor number, then
 * clears the pending ID and calls the responder registered for that ID. A version handshake on
 * CC_CONNECT, answered by the host with ID 0, turns modActivated on for clients whose version
 * matches, and readiness answers are cached under a shared lock and reset on initialization, level
 * load and room join.
 */
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Collections.Generic;
using static TallaVex.CrowdControlMod;
using System.Reflection;
using System.Collections;
using static TallaVex.RPCCommands.MessageHandler;
using TallaVex.Effects;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using static TallaVex.RPCCommands;
using static TallaVex.CrowdResponse;
using System.Threading.Tasks;

namespace TallaVex
{
    public class RPCCommands
    {
        /// <summary>
        /// Caches whether the handler's PhotonView exists and has a non-zero ViewID. The cached
        /// answer is reused until Initialize, OnLevelWasLoaded or OnJoinedRoom clears it, so a null
        /// view is logged only once per reset.
        /// </summary>
        private static bool IsViewValid()
        {
            lock (networkLock)
            {
                if (_isViewValid.HasValue)
                    return _isViewValid.Value;
                
                var view = MessageHandler.networkView;
                if (view == null)
                {
                    _isViewValid = false;
                    mls.LogWarning("NetworkView is null");
                    return false;
                }

                _isViewValid = view.ViewID != 0;
                return _isViewValid.Value;
            }
        }

        /// <summary>
        /// Ready means connected, in a room, with a valid view whose observed component list is
        /// set. The nested call to IsViewValid takes the same lock again, which works because a C#
        /// lock is reentrant on the same thread.
        /// </summary>
        private static bool IsNetworkReady()
        {
            lock (networkLock)
            {
                // A cached answer holds only while still in the room.
                if (_isNetworkReady.HasValue && PhotonNetwork.InRoom)
                    return _isNetworkReady.Value;

                bool viewValid = IsViewValid();
                // For example, being connected but not yet in a room gives false, and that false
                // is recomputed on the next call because the cached path requires InRoom.
                _isNetworkReady = PhotonNetwork.IsConnected && 
                                PhotonNetwork.InRoom && 
                                viewValid && 
                                MessageHandler.networkView.ObservedComponents != null;
                return _isNetworkReady.Value;
            }
        }

        /// <summary>
        /// Holds request IDs as strings while they await a response. ProcessResponse calls a
        /// responder only when it can remove the ID here, so a second response with the same ID is
        /// ignored.
        /// </summary>
        internal static HashSet<string> pendingRequestIDs = new HashSet<string>();

        // Map of internal message IDs to action responders
		static readonly ConcurrentDictionary<int, Action<CrowdResponse.Status>> rspResponders = new();


        // Networking constants
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Guards both cached readiness flags; null in either one means the value is recomputed on
        /// the next query.
        /// </summary>
        private static readonly object networkLock = new object();
        private static bool? _isNetworkReady = null;
        private static bool? _isViewValid = null;

        // Network initialization
        [HarmonyPatch(typeof(NetworkManager))]
        [HarmonyPatch("Start")]
        public class NetworkManagerPatch
        {
            /// <summary>
            /// Runs after NetworkManager.Start; Initialize returns at once if a handler instance
            /// already exists.
            /// </summary>
            public static void Postfix()
            {
                MessageHandler.Initialize();
            }
        }

		/// <summary>
		/// Owns the PhotonView used for every RPC here, and its static fields let static senders
		/// reach it. Implementing IPunObservable lets it be listed as the view's observed
		/// component, which IsNetworkReady requires.
		/// </summary>
		public class MessageHandler : MonoBehaviourPunCallbacks, IPunObservable
		{
			public static MessageHandler instance;
			public static PhotonView networkView;
			/// <summary>
			/// Filled by SendMessageToHost and drained by Update, one message per frame.
			/// </summary>
			private static ConcurrentQueue<NetworkMessage> messageQueue = new ConcurrentQueue<NetworkMessage>();

			/// <summary>
			/// Wire shape for queued requests and for responses, serialized whole as JSON;
			/// OnNetworkMessageRPC deserializes into it to read the type.
			/// </summary>
			public class NetworkMessage
			{
				public string type;
				public int id;
				public int targetActor;
				public int senderID;
				public Dictionary<string, object> payload;

				public NetworkMessage(string type, int id = 0, int senderID = 0, int targetActor = 0, Dictionary<string, object> payload = null)
				{
					this.type = type;
					// A null payload becomes an empty dictionary, so handlers can read keys
					// without a null check.
					this.payload = payload ?? new Dictionary<string, object>();
					this.id = id;
					this.senderID = senderID;
					this.targetActor = targetActor;
				}
			}

			/// <summary>
			/// Shape serialized by SendRequest; jsonSettings drops its null fields.
			/// </summary>
			private class RequestMessage
			{
				public string type { get; set; }
				public Dictionary<string, object> payload { get; set; }
				public int id { get; set; }
				public int senderID { get; set; }
				public int targetActor { get; set; }
				public bool random { get; set; }
			}

			private class ResponseMessage
			{
				/// <summary>
				/// Defaults to "response", so OnNetworkMessageRPC routes this shape to
				/// ProcessMessage.
				/// </summary>
				public string type { get; set; } = "response";
				public int id { get; set; }
				public int senderID { get; set; }
				public int targetActor { get; set; }
				public string status { get; set; }
				public string message { get; set; }
				public string version { get; set; }
				public Dictionary<string, object> payload { get; set; }
			}

			/// <summary>
			/// Creates the handler object with its PhotonView once, and DontDestroyOnLoad keeps it
			/// across scene loads. If the PhotonView can't be added, modActivated is switched off
			/// and the object is not marked to survive loads.
			/// </summary>
			public static void Initialize()
			{	
				try
				{
					if (instance != null)
					{
						return;
					}

					mls.LogInfo("Initializing MessageHandler...");

					GameObject handlerObj = new GameObject("MessageHandler");
					instance = handlerObj.AddComponent<MessageHandler>();
					networkView = handlerObj.AddComponent<PhotonView>();
					
					if (networkView != null)
					{
						// Every client assigns this same ID so that an RPC sent on this view
						// reaches the matching handler on the other clients; OnLevelWasLoaded
						// compares against it to decide whether to rebuild.
						networkView.ViewID = 6767;
						networkView.Synchronization = ViewSynchronization.UnreliableOnChange;
						// Listing the handler as observed satisfies the ObservedComponents check
						// in IsNetworkReady.
						networkView.ObservedComponents = new List<UnityEngine.Component> { instance };
						mls.LogInfo($"MessageHandler initialized with PhotonView {networkView.ViewID}");
					}
					else
					{
						mls.LogError("Failed to add PhotonView to MessageHandler");
						modActivated = false; 
						return;
					}

					UnityEngine.Object.DontDestroyOnLoad(handlerObj);
					// Clears cached readiness so that it is recomputed against the new view.
					lock (networkLock)
                	{
                    _isNetworkReady = null;
                    _isViewValid = null;
                	}
				}
				catch (Exception ex)
				{
					mls.LogError($"Error in Initialize: {ex.Message}");
					mls.LogError($"Stack trace: {ex.StackTrace}");
				}
			}

        /// <summary>
        /// Clears cached readiness after each level load and rebuilds the handler if its view is
        /// gone or carries another ID. Initialize still returns early while instance is set.
        /// </summary>
        private void OnLevelWasLoaded(int level)
        {
		    lock (networkLock)
            {
                _isNetworkReady = null;
                _isViewValid = null;
            }

            // Reinitialize if needed
            if (networkView == null || !networkView.ViewID.Equals(6767))
            {
                Initialize();
            }
		 }

				/// <summary>
				/// Sends at most one queued message per frame, on Unity's main thread.
				/// </summary>
				private void Update()
				{ 
					
					if (messageQueue.TryDequeue(out NetworkMessage message))
					{
						SendQueuedMessage(message);
					}
				}

				/// <summary>
				/// If the network isn't ready when the message is dequeued, it is dropped without
				/// being sent or requeued. It goes to every client, and each receiver decides by
				/// type and role whether to act.
				/// </summary>
				private static void SendQueuedMessage(NetworkMessage message)
				{
					if (IsNetworkReady())
					{
						try
						{
							string jsonMessage = JsonConvert.SerializeObject(message);
							networkView.RPC("OnNetworkMessageRPC", RpcTarget.All, jsonMessage);
						}
						catch (Exception ex)
						{
							mls.LogError($"Failed to send message: {ex.Message}");
							mls.LogError($"Stack trace: {ex.StackTrace}");
						}
					}
				}

				/// <summary>
				/// Returns without queuing when the network isn't ready. A positive id is recorded
				/// as pending under a lock so that its response can later be accepted. For example,
				/// id 42 adds "42", and the first response with id 42 and this player's actor
				/// number as senderID removes it. An id of 0 or below is not recorded here.
				/// </summary>
				public static void SendMessageToHost(string type, int id = 0, int senderID = 0, int targetActor = 0, Dictionary<string, object> payload = null)
				{
					try 
					{
						if (!IsNetworkReady()) return;

						var message = new NetworkMessage(
							type: type,
							id: id,
							senderID: senderID,
							targetActor: targetActor,
							payload: payload
						);

						if (id > 0)
						{
							lock (pendingRequestIDs)
							{
								pendingRequestIDs.Add(id.ToString());
							}
						}

						messageQueue.Enqueue(message);
					}
					catch (Exception err)
					{
						mls.LogInfo($"Failed to queue message: {err}");
					}
				}

				public override void OnEnable()
				{
					base.OnEnable();
				}

				/// <summary>
				/// Clears cached readiness, and the mod starts inactive unless this client is
				/// master. A client becomes active only when the host's version reply matches, in
				/// ProcessResponse.
				/// </summary>
				public override void OnJoinedRoom()
				{
					base.OnJoinedRoom();
					lock (networkLock)
					{
						_isNetworkReady = null;
						_isViewValid = null;
					}

					// Only paused if client
					modActivated = false;
					// Check if we're the host when joining room
					if(PhotonNetwork.IsMasterClient)
					{
						modActivated = true;
					}

				}


				 /// <summary>
				 /// Entry point for every RPC sent on this view. Responses and CC_CONNECT are
				 /// handled on every client; other types are acted on only by the master, which
				 /// maps each type to an effect's Trigger. Exceptions are logged and not rethrown,
				 /// so one bad message stays contained.
				 /// </summary>
				 [PunRPC]
				public void OnNetworkMessageRPC(string jsonMessage)
				{
					try
					{
						var message = JsonConvert.DeserializeObject<NetworkMessage>(jsonMessage);
						if (message == null) {
							mls.LogError("Failed to deserialize message");
							return;
						}

						// Handle response messages first
						if (message.type == "response")
						{
							// Passes the raw JSON rather than the parsed object so that
							// ProcessMessage can read status and version from inside the payload.
							ProcessMessage(jsonMessage);
							
							return;
						}	
					
						else if (message.type == "CC_CONNECT") 
						{
							// Started without awaiting, so this handler returns while the player
							// lookup is still pending.
							ModVersionCheck(message);
							return;
						}	

						if (!PhotonNetwork.IsMasterClient) return;

						// Handle commands (only on host)
						switch (message.type)
						{ 
							// Both spawn types go to the same effect trigger.
							case "spawn_collectable":
							SpawnCustomItemEffect.Trigger(message);
							break;

							case "spawn_custom":
							SpawnCustomItemEffect.Trigger(message);
							break;

							case "player_heal":
							PlayerHealEffect.Trigger(message);
							break;

							case "player_hurt":
							PlayerHurtEffect.Trigger(message);
							break;

							case "player_revive":
							PlayerReviveEffect.Trigger(message);
							break;

							case "destroy_random_item":
							DamageRandomValuableEffect.Trigger(message);
							break;

							case "update_haul":
							UpdateHaulGoalEffect.Trigger(message);
							break;

							case "upgrade_player":
							UpgradePlayerEffect.Trigger(message);
							break;

							case "spawn_enemy":
							SpawnEnemyEffect.Trigger(message);
							break;
							
							default:
								mls.LogWarning($"Unknown message type: {message.type}");
								break;
						}
					}
					catch (Exception ex)
					{
						mls.LogError($"Failed to process message: {ex.Message}");
						mls.LogError($"Stack trace: {ex.StackTrace}");
					}
				}



				/// <summary>
				/// Required by IPunObservable; nothing is streamed, and all traffic goes through
				/// RPCs.
				/// </summary>
				public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
				{
				}

				/// <summary>
				/// Records the sender's reported version keyed by the steamID field of their
				/// avatar, read by reflection. If the avatar or field isn't found, or the value is
				/// null, the key is "0", so such players share one entry. The host then replies
				/// with id 0 and its own version, which the sender compares with its modVersion.
				/// </summary>
				public static async System.Threading.Tasks.Task ModVersionCheck(NetworkMessage message)
				{

				 	string version = Convert.ToString(message.payload.GetValueOrDefault("version"));

					PlayerAvatar targetPlayer = await HelperUtils.FindPlayerAvatarByNumber(message.senderID, true, false);

					// Try to get steamID value
					FieldInfo steamIDField = typeof(PlayerAvatar).GetField("steamID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					string steamID = steamIDField != null && targetPlayer != null ? steamIDField.GetValue(targetPlayer) as string ?? "0" : "0";
					
					PlayerVersions[steamID] = version;

					if (PhotonNetwork.IsMasterClient)
						{
							SendResponse(0, message.senderID, status: CrowdResponse.Status.STATUS_SUCCESS, payload: new Dictionary<string, object> { {"version", modVersion} });
						}
				}

				/// <summary>
				/// Sends response for an effect run.
				/// </summary>
				/// <param name="id">Message ID</param>
				/// <param name="senderID">The sender's player ID</param>
				/// <param name="status">Status (success, failure, retry)</param>
				public static void SendResponse(int id, int senderID, CrowdResponse.Status status, string message = "", Dictionary<string, object> payload = null)
				{
					// Status and message travel inside the payload, where ProcessMessage reads
					// them. senderID names the player the response is for, and targetActor is the
					// responding player.
					try{

					int localPlayerID = PhotonNetwork.LocalPlayer.ActorNumber;
					var responsePayload = new Dictionary<string, object>
						{
							{ "status", status.ToString() },
							{ "message", message },
							{ "cmd", "response" }
						};

					// Only add version if it exists in the original payload
					if (payload != null && payload.ContainsKey("version") && payload["version"] != null)
					{
						responsePayload["version"] = payload["version"].ToString();
					}
						
					var response = new NetworkMessage(
							type: "response",
							id: id,
							senderID: senderID,
							targetActor: localPlayerID,
							payload: responsePayload
						);
						
						string jsonMessage = JsonConvert.SerializeObject(response);
						
						// Send RPC
						networkView.RPC("OnNetworkMessageRPC", RpcTarget.All, jsonMessage);
					}
					catch (Exception err)
					{
						mls.LogInfo($"SEND RESPONSE CRASHED {err}");
					}
				}


				/// <summary>
				/// Coroutine that waits a tenth of a second, then answers with success or failure
				/// according to the flag.
				/// </summary>
				private System.Collections.IEnumerator SendDelayedResponse(int id, int senderID, bool success)
				{
					yield return new WaitForSeconds(0.1f);
					SendResponse(id, senderID, success ? Status.STATUS_SUCCESS : Status.STATUS_FAILURE);
				}
				
				public static bool IsHost()
				{
					return PhotonNetwork.IsMasterClient;
				}
				
				/// <summary>
				/// Sends straight to the master client by RPC, bypassing the queue and the
				/// readiness check; the id is recorded as pending only when the view exists.
				/// </summary>
				public static void SendRequest(string type, int id, int senderID, int targetActor, Dictionary<string, object> payload)
				{
					try
					{
						var request = new RequestMessage { type = type, id = id, senderID = senderID, targetActor = targetActor, payload = payload };
						string jsonRequest = JsonConvert.SerializeObject(request, jsonSettings);

						if (networkView != null)
						{
							// Track request ID
							pendingRequestIDs.Add(id.ToString());
							
							networkView.RPC("OnNetworkMessageRPC", RpcTarget.MasterClient, jsonRequest);
						}
					}
					catch (Exception err)
					{
						mls.LogInfo($"SEND REQUEST {err}");
					}
				}

				/// <summary>
				/// This overload puts status at the top level of a ResponseMessage instead of in
				/// the payload, and jsonSettings leaves out null fields.
				/// </summary>
				public static void SendResponse(int id, int senderID, Status status, Dictionary<string, object> payload)
				{
					try
					{
						var response = new ResponseMessage
						{
							id = id,
							senderID = senderID,
							status = status.ToString(),
							payload = payload
						};

						string responseJson = JsonConvert.SerializeObject(response, jsonSettings);

						if (networkView != null)
						{
							networkView.RPC("OnNetworkMessageRPC", RpcTarget.All, responseJson);
						}
					}
					catch (Exception err)
					{
						mls.LogInfo($"SEND RESPONSE2 {err}");
					}
				}


				/// <summary>
				/// Add a responder for a specific action message ID.
				/// </summary>
				public static void AddResponder(int msgID, Action<Status> responder)
				{
					// Overwrites any earlier responder for the same ID.
					rspResponders[msgID] = responder;
				}

				/// <summary>
				/// Remove the responder for a specific action message ID.
				/// </summary>
				public static void RemoveResponder(int msgID)
				{
					// Does nothing when no responder is registered.
					rspResponders.TryRemove(msgID, out _);
				}

				/// <summary>
				/// Process a message from the network.
				/// </summary>
				/// <param name="message">Raw JSON message string</param>
				public static void ProcessMessage(string message)
				{
					try
					{
						if (string.IsNullOrEmpty(message))
						{
							return;
						}

						// Invalid JSON throws here and is logged by the outer catch.
						var json = JObject.Parse(message);

						if (json == null)
						{
							mls.LogWarning($"Received malformed message: {message}");
							return;
						}

						if (json["type"]?.ToString() == "response")
						{
							// Missing id, senderID or targetActor default to 0, and a missing
							// payload becomes an empty dictionary.
							var parsedResponse = new ResponseMessage
							{
    							id = json["id"]?.Value<int>() ?? 0,
    							senderID = json["senderID"]?.Value<int>() ?? 0,
    							targetActor = json["targetActor"]?.Value<int>() ?? 0,
    							payload = json["payload"]?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>(),
    							status = json["payload"]?["status"]?.ToString(),
								version = json["payload"]?["version"]?.ToString()

							};

							ProcessResponse(parsedResponse);
						}
						else
						{
							try
							{
								var request = JsonConvert.DeserializeObject<RequestMessage>(message, jsonSettings);						
							}
							catch (Exception err)
							{
								mls.LogError($"Error processing message2: {err.Message}");
							}
						}
					}
					catch (Exception err)
					{
						mls.LogError($"Error processing message: {err.Message}");
						mls.LogError($"Stack trace: {err.StackTrace}");
					}
				}

				// Message response handling
				private static void ProcessResponse(ResponseMessage message)
				{
				
					// Responses are broadcast to everyone, so each client drops those meant for
					// another player's actor number.
					if (message.senderID != PhotonNetwork.LocalPlayer.ActorNumber) {
						return;
					}

					// The host's version reply carries id 0. A match activates the mod on this
					// client; otherwise modActivated is left unchanged.
					if (message.id == 0 && message.version == modVersion) {
						modActivated = true;
					}
					
					// Without a registered responder the pending ID stays in place.
					if (!rspResponders.TryGetValue(message.id, out var responseAction)) {
						return;
					}
					
					// If not a retry, safely remove message ID as pending.
					if (!pendingRequestIDs.Remove(message.id.ToString())) {
						return;
					}
					// The status must be a Status member name, as produced by Status.ToString() in
					// SendResponse. Any other text leaves the responder uncalled, although the
					// pending ID has already been removed.
					if (!Enum.TryParse(message.status, out Status rspStatus)) {
						return;
					}
					// Exceptions from the responder are logged so they don't escape into the RPC
					// handler.
					try
					{
						// Invoke the response action with the parsed status
						responseAction.Invoke(rspStatus);
					}
					catch (Exception err)
					{
						mls.LogInfo($"Error processing response for message ID {message.id}: {err}");
					}
}
				
		}


}
}
