/*
 * Holds the shared state and helpers behind the chat messaging: the pending request ids, the
 * responders keyed by message id, the gzip-plus-Base64 wrapping used for chat payloads and the
 * JSON message shape. A sender registers a responder under an id and sends the message;
 * ProcessResponse later finds that responder here by the same id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TallaVex
{
    public partial class ChatComms
    {
        /// <summary>
        /// Ids are stored as decimal text, so every lookup must convert the id with ToString in the
        /// same way.
        /// </summary>
        private static HashSet<string> pendingRequestIDs = new HashSet<string>();
        private static readonly ConcurrentDictionary<int, Action<CrowdResponse.Status>> rspResponders =
        new ConcurrentDictionary<int, Action<CrowdResponse.Status>>();

        /// <summary>
        /// Registering the same id again replaces the earlier responder.
        /// </summary>
        public static void AddResponder(int msgID, Action<CrowdResponse.Status> responder) => rspResponders[msgID] = responder;
        public static void RemoveResponder(int msgID) => rspResponders.TryRemove(msgID, out _);

        /// <summary>
        /// The GZip stream must be disposed before ToArray, because closing it writes the final
        /// block and trailer. Base64 then turns the bytes into text that fits a chat message.
        /// </summary>
        public static string CompressAndEncode(string json)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(jsonBytes, 0, jsonBytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string DecodeAndDecompress(string base64CompressedJson)
        {
            // This throws FormatException for text that is not Base64 and InvalidDataException for
            // bytes that are not gzip.
            byte[] compressedBytes = Convert.FromBase64String(base64CompressedJson);
            using (var ms = new MemoryStream(compressedBytes))
            using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (var outputMs = new MemoryStream())
            {
                gzip.CopyTo(outputMs); // Use CopyTo to handle large data streams efficiently
                byte[] decompressedBytes = outputMs.ToArray();
                return Encoding.UTF8.GetString(decompressedBytes);
            }
        }

        public static bool IsValidJson(string json)
        {
            try
            {
                // This only checks that parsing does not throw, so text that parses to null still
                // counts as valid.
                JsonConvert.DeserializeObject<JsonMessage>(json, jsonSettings);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With Ignore set, null values in the SendMessage dictionary are left out of the JSON.
        /// </summary>
        public static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore, // Strict: only include non-null values
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore // Avoid stack overflow on cyclical structures
        };

        /// <summary>
        /// Fields not declared here, such as vip, viewerName or position, land in
        /// AdditionalProperties through JsonExtensionData.
        /// </summary>
        public class JsonMessage
        {
            // Fixed fields
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string cmd { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string type { get; set; }

            /// <summary>
            /// An int is never null, so id is always written, and a missing id reads back as 0.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int id { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public uint itemID { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int duration { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string tag { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string soundFX { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string status { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string msg { get; set; }

            // Additional properties as a dictionary
            [JsonExtensionData]
            public Dictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();

            // Helper method to get a property from the dictionary
            public T GetProperty<T>(string propertyName)
            {
                // Returns the stored value if it already is T, converts a JObject with ToObject,
                // and otherwise returns default(T), such as 0 or null.
                if (AdditionalProperties.TryGetValue(propertyName, out var value))
                {
                    if (value is T typedValue)
                    {
                        return typedValue;
                    }

                    // Attempt to deserialize if the value is a JObject
                    if (value is JObject jsonObject)
                    {
                        return jsonObject.ToObject<T>();
                    }
                }
                return default; // Return default if not found or type mismatch
            }
        }
    }
}
