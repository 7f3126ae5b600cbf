using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;

namespace TallaVex
{
    /// <summary>
    /// Plugin entry point. It depends on REPOLib to register the food valuables and starts the
    /// ControlClient threads.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]
    [BepInDependency("REPOLib")]
    public class CrowdControlMod : BaseUnityPlugin
    {
        private const string modGUID = "EvveTix.CrowdControl";
        private const string modName = "Crowd Control";
        public const string modVersion = "1.0.6.0";

        private readonly Harmony harmony = new Harmony(modGUID);

        internal static CrowdControlMod Instance = null;

        public static ManualLogSource mls;

        private ControlClient client;

        public static bool isFocused = true;

        public static bool modActivated = false;

        public static bool infiniteHealth = false;

        public static bool infiniteStamina = false;

        public static Dictionary<string, string> PlayerVersions = new Dictionary<string, string>();

        /// <summary>
        /// Enqueue from the helpers happens on thread-pool continuations and request threads while
        /// RunEffects dequeues on the main thread, so the queue is a concurrent one.
        /// </summary>
        public static ConcurrentQueue<Action> ActionQueue = new ConcurrentQueue<Action>();

        [HarmonyPatch(typeof(RunManager), "OnApplicationQuit")]
        public class OnApplicationQuitPatch
        {
            /// <summary>
            /// Runs before RunManager.OnApplicationQuit and returns true, so the game's own quit
            /// logic still runs.
            /// </summary>
            private static bool Prefix()
            {
                try
                {
                    // Shut down the socket gracefully before stopping the ControlClient
                    if (ControlClient.Socket != null && ControlClient.Socket.Connected)
                    {
                        // Shutdown comes before Close so pending data on both directions is
                        // dropped before the handle is released.
                        ControlClient.Socket.Shutdown(SocketShutdown.Both);
                        ControlClient.Socket.Close();
                        ControlClient.Socket.Dispose(); // Explicitly release resources
                    }

                    // Set connected to false to avoid socket access after close
                    ControlClient.connected = false;

                    // Stop the ControlClient
                    ControlClient client = new ControlClient();
                    // Stop is called on a new ControlClient, not the instance stored by Awake.
                    client.Stop();
                    mls.LogInfo("ControlClient stopped successfully.");
                }
                catch (Exception ex)
                {
                    mls.LogError($"Error during application quit: {ex}");
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerHealth))]
        internal class PlayerHealthPatch
        {
            [HarmonyPatch("Update")]
            [HarmonyPostfix]
            private static void UpdatePatch(PlayerHealth __instance)
            {
                // Runs after every PlayerHealth.Update, so godMode follows infiniteHealth each
                // frame. Turning the flag off also clears godMode.
                Traverse.Create(__instance).Field("godMode").SetValue(infiniteHealth);
            }
        }

        // Patch for HealthUI.Update to handle the infinite health case
        [HarmonyPatch(typeof(HealthUI), "Update")]
        public class Patch_HealthUI_Update
        {
            // Using Prefix method to skip the original Update method if infinite health is true
            static bool Prefix(HealthUI __instance)
            {
                // Returning false skips HealthUI.Update entirely. The text stays frozen at
                // INFINITE until the flag clears.
                if (infiniteHealth)
                {
                    // Access the fields using FieldInfo and set their value directly
                    FieldInfo textField = AccessTools.Field(typeof(HealthUI), "Text");
                    FieldInfo textMaxHealthField = AccessTools.Field(typeof(HealthUI), "textMaxHealth");

                    if (textField != null)
                    {
                        TextMeshProUGUI text = (TextMeshProUGUI)textField.GetValue(__instance);
                        if (text != null)
                        {
                            text.text = "INFINITE";  // Update the health text
                        }
                    }

                    if (textMaxHealthField != null)
                    {
                        TextMeshProUGUI textMaxHealth = (TextMeshProUGUI)textMaxHealthField.GetValue(__instance);
                        if (textMaxHealth != null)
                        {
                            textMaxHealth.text = "";  // Update max health text
                        }
                    }

                    return false;  // Skip the original Update method
                }

                return true;  // Continue with the original Update method if infinite health is not active
            }
        }

        // Patch for MissionUI.MissionText to modify Text and FlavorText
        [HarmonyPatch(typeof(MissionUI), "MissionText")]
        public class MissionUITextPatch
        {
            // Harmony Postfix to modify Text and FlavorText after MissionText finishes
            static void Postfix(MissionUI __instance)
            {
                // Accessing Text via reflection
                FieldInfo textField = typeof(MissionUI).GetField("Text", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (textField != null)
                {
                    TMP_Text text = textField.GetValue(__instance) as TMP_Text;
                    // Only rewrites mission text that starts with the CC marker. For example,
                    // "<b>FOCUS > </b>CC Boom" becomes "<b>CrowdControl: </b> Boom".
                    if (text != null && text.text.StartsWith("<b>FOCUS > </b>CC "))
                    {
                        text.text = text.text.Replace("FOCUS >", "CrowdControl:").Replace("CC ", " ");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(EnergyUI), "Update")]
        public class Patch_EnergyUI_Update
        {
            // Prefix to skip the original Update method if infinite stamina is true
            static bool Prefix(EnergyUI __instance)
            {
                // Mirrors the HealthUI patch. The stamina display stops updating while
                // infiniteStamina is set.
                if (infiniteStamina)
                {
                    // Access the fields using AccessTools
                    var textField = AccessTools.Field(typeof(EnergyUI), "Text");
                    var textMaxField = AccessTools.Field(typeof(EnergyUI), "textEnergyMax");

                    if (textField != null)
                    {
                        var text = (TMPro.TextMeshProUGUI)textField.GetValue(__instance);
                        if (text != null)
                        {
                            text.text = "INFINITE";  // Update the stamina text
                        }
                    }

                    if (textMaxField != null)
                    {
                        var textMax = (TMPro.TextMeshProUGUI)textMaxField.GetValue(__instance);
                        if (textMax != null)
                        {
                            textMax.text = "";  // Update the max stamina text
                        }
                    }

                    return false;  // Skip the original Update method
                }

                return true;  // Continue with the original Update method if infinite stamina is not active
            }
        }

        // PlayerAddPatch to run when a player joins the lobby
        [HarmonyPatch(typeof(MenuPageLobby), "PlayerAdd")]
        public static class PlayerAddPatch
        {
            // This method will be executed after a player is added to the lobby
            static void Postfix(PlayerAvatar player)
            {
                FieldInfo fieldInfo =
                    typeof(PlayerAvatar).GetField("steamID", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                // If steamID is missing or null, the key becomes "0", so every such player shares
                // one entry.
                string steamID = fieldInfo != null
                    ? fieldInfo.GetValue(player) as string ?? "0"
                    : "0";
                // Records our own version locally when the added player is us (another player's
                // version comes from their own announcement), then announces it to the host so the
                // host can fill PlayerVersions for its lobby view.
                if (player.photonView.IsMine)
                {
                    PlayerVersions[steamID] = modVersion;
                }
                RPCCommands.MessageHandler.SendMessageToHost("CC_CONNECT", 0, PhotonNetwork.LocalPlayer.ActorNumber, 0, new Dictionary<string, object>
                {
                    { "version", modVersion }
                });
            }
        }

        /// <summary>
        /// Runs after every lobby Update and rewrites each listed name. The base name comes from
        /// PlayerAvatar.playerName, so the added suffixes never pile up.
        /// </summary>
        [HarmonyPatch(typeof(MenuPageLobby), "Update")]
        public static class MenuPageLobbyPatch
        {
            static void Postfix(MenuPageLobby __instance)
            {
                FieldInfo listObjectsField = typeof(MenuPageLobby).GetField("listObjects", BindingFlags.NonPublic | BindingFlags.Instance);
                if (listObjectsField == null)
                {
                    return;
                }

                List<GameObject> listObjects = listObjectsField.GetValue(__instance) as List<GameObject>;
                if (listObjects == null)
                {
                    return;
                }

                foreach (GameObject listObject in listObjects)
                {
                    // Retrieve the MenuPlayerListed component from the listObject
                    MenuPlayerListed listedPlayer = listObject.GetComponent<MenuPlayerListed>();
                    if (listedPlayer == null)
                    {
                        continue;
                    }

                    // Use Reflection to access the playerAvatar field
                    FieldInfo playerAvatarField = typeof(MenuPlayerListed).GetField("playerAvatar", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (playerAvatarField == null)
                    {
                        continue;
                    }

                    // Get the PlayerAvatar object from the field
                    PlayerAvatar avatar = playerAvatarField.GetValue(listedPlayer) as PlayerAvatar;
                    if (avatar == null || avatar.photonView == null)
                    {
                        continue;
                    }

                    FieldInfo fieldInfo =
                        typeof(PlayerAvatar).GetField("steamID", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    string steamID = fieldInfo != null
                        ? fieldInfo.GetValue(avatar) as string ?? "0"
                        : "0";

                    // Check if the player has the mod installed
                    string version;
                    bool hasMod = PlayerVersions.TryGetValue(steamID, out version);

                    string control_status = hasMod ? "Crowd Control v" + version : "Crowd Control Not Found";

                    // Green only for an exact version string match. Older or newer versions and
                    // missing mods are shown red.
                    var color = (hasMod && version == modVersion) ? "00FF00" : "FF0000";
                    control_status = "<color=#" + color + ">" + control_status + "</color>";

                    FieldInfo playerNameField =
                        typeof(PlayerAvatar).GetField("playerName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    var originalPlayerName = playerNameField != null
                        ? playerNameField.GetValue(avatar) as string ?? "Unknown Player"
                        : "Unknown Player";

                    // Check if this player is the host using the MasterClient property
                    if (avatar.photonView.Owner == PhotonNetwork.MasterClient)
                    {
                        listedPlayer.playerName.text = $"{originalPlayerName} <color=#331100>[HOST]</color>\n<color=#00FF00><size=50%>CrowdControl v{modVersion}</size></color>";
                    }
                    else
                    {
                        listedPlayer.playerName.text = $"{originalPlayerName}\n<size=50%>{control_status}</size>";
                    }
                }
            }
        }

        // Apply patch to the Update methods
        [HarmonyPatch(typeof(PlayerController))]
        internal class PlayerStaminaPatch
        {
            /// <summary>
            /// Patched on both Update and FixedUpdate so stamina is refilled whichever loop drains
            /// it. It only refills while sprinting or sliding.
            /// </summary>
            [HarmonyPatch("Update")]
            [HarmonyPatch("FixedUpdate")]
            [HarmonyPostfix]
            private static void InfiniteStaminaPatch(PlayerController __instance)
            {
                if (__instance.sprinting && infiniteStamina)
                {
                    // Manually set the stamina to full
                    __instance.EnergyCurrent = __instance.EnergyStart;
                }
                else if (__instance.Sliding && infiniteStamina)
                {
                    // Reset stamina after sliding stops if infinite stamina is active
                    __instance.EnergyCurrent = __instance.EnergyStart;
                }
            }
        }

        private void Awake()
        {
            CrowdControlMod.Instance = this;
            mls = BepInEx.Logging.Logger.CreateLogSource(modName);
            mls.LogInfo("Loaded EvveTix.CrowdControl. Patching.");
            // The first call applies RunEffects. The bare PatchAll that follows scans the whole
            // assembly for the nested patch classes.
            this.harmony.CreateClassProcessor(typeof(CrowdControlMod)).Patch();

            harmony.PatchAll();
            mls.LogInfo("Initializing Crowd Control");

            string assemblyLoc = Path.GetDirectoryName(typeof(CrowdControlMod).Assembly.Location);
            string bundleFood = Path.Combine(assemblyLoc, "food");

            // Load bundle
            AssetBundle assetBundleFood = AssetBundle.LoadFromFile(bundleFood);

            if (assetBundleFood == null)
            {
                mls.LogError($"Failed to load AssetBundle from {bundleFood}");
            }


            // Bread and milk are registered separately, so one missing prefab doesn't stop the
            // other from being added.
            if (assetBundleFood != null)
            {
                string breadPrefabPath = "assets/carton of milk 4k pbr/prefab/breadgroup.prefab";
                string milkPrefabPath = "assets/carton of milk 4k pbr/prefab/milkgroup.prefab";

                GameObject breadPrefab = assetBundleFood.LoadAsset<GameObject>(breadPrefabPath);

                if (breadPrefab == null)
                {
                    mls.LogError(String.Format("Failed to load '{0}' from asset bundle {1}", breadPrefabPath, assetBundleFood));
                }

                GameObject milkPrefab = assetBundleFood.LoadAsset<GameObject>(milkPrefabPath);

                if (milkPrefab == null)
                {
                    mls.LogError(String.Format("Failed to load '{0}' from asset bundle {1}", milkPrefabPath, assetBundleFood));
                }

                if (breadPrefab != null)
                {
                    Valuables.RegisterValuable(breadPrefab);
                }
                if (milkPrefab != null)
                {
                    Valuables.RegisterValuable(milkPrefab);
                }

            }

            try
            {
                this.client = new ControlClient();
                // NetworkLoop and RequestLoop run on their own foreground threads. Game objects
                // must be reached through ActionQueue, not touched from these threads.
                new Thread(client.NetworkLoop).Start();
                new Thread(client.RequestLoop).Start();
            }
            catch (Exception e)
            {
                mls.LogInfo("CC Init Error: " + e.ToString());
            }
            mls.LogInfo("Crowd Control Initialized");



            // From here on, logging goes through the plugin's own Logger instead of the source
            // created above.
            mls = this.Logger;
        }


        /// <summary>
        /// Hooking PunManager.Update as a prefix gives a per-frame main-thread callback for queued
        /// actions and timed effect ticks.
        /// </summary>
        [HarmonyPatch(typeof(PunManager), "Update")]
        [HarmonyPrefix]

        private static void RunEffects()
        {

            // Actions enqueued while the loop is draining also run in this same frame, because
            // the queue is tried again on each pass.
            while (ActionQueue.TryDequeue(out var action))
            {
                // An exception thrown here escapes the prefix and leaves the remaining actions for
                // the next frame.
                action.Invoke(); // Run each action on the main thread
            }

            // The threads list is locked so timed effects can't be added or removed while ticking.
            // Paused effects are skipped but stay in the list.
            lock (TimedThread.threads)
            {
                foreach (TimedThread thread in TimedThread.threads)
                {
                    if (!thread.paused)
                    {
                        thread.effect.tick();
                    }
                }
            }
        }
    }
}
