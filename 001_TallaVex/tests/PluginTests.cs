/*
 * Checks the plug-in as a whole: what loading it patches, registers and connects, and how it
 * serves requests and handles reconnection. It also covers the version handshake with its lobby
 * tags, the action queue fed from several threads, the UI patches, timer pausing and the shutdown
 * on quit. Each test builds a fresh Scene and drives frames through it. The tests share the
 * Plug-in collection, which xunit runs one test at a time, because the plug-in keeps its state in
 * statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using TallaVex;
using UnityEngine;
using Xunit;
using NetworkMessage = TallaVex.RPCCommands.MessageHandler.NetworkMessage;

[Collection("Plug-in")]
public class PluginTests
{
    [Fact]
    public void Load_PatchesGameRegistersValuablesAndConnects()
    {
        using var scene = new Scene();
        // RunEffects runs as a prefix to PunManager.Update, so effects are processed on the frame
        // loop. For the other methods the test only checks that some patch exists.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(PunManager), "Update")).Prefixes, p => p.PatchMethod.Name == "RunEffects");
        foreach (var (type, method) in new[] { (typeof(RunManager), "OnApplicationQuit"), (typeof(PlayerHealth), "Update"), (typeof(HealthUI), "Update"),
            (typeof(MissionUI), "MissionText"), (typeof(EnergyUI), "Update"), (typeof(MenuPageLobby), "PlayerAdd"), (typeof(MenuPageLobby), "Update"),
            (typeof(PlayerController), "FixedUpdate"), (typeof(NetworkManager), "Start") })
        {
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(type, method)));
        }
        // After loading, the group names resolve to room objects, the same kind the spawn effects
        // create.
        Assert.Equal("BreadGroup(Clone)", PhotonNetwork.InstantiateRoomObject("BreadGroup", Vector3.zero, Quaternion.identity).name);
        Assert.Equal("MilkGroup(Clone)", PhotonNetwork.InstantiateRoomObject("MilkGroup", Vector3.zero, Quaternion.identity).name);
        Assert.True(ControlClient.connected);
    }

    [Fact]
    public void Load_WithoutBundle_OnlyLogs()
    {
        // The bundle file is moved away before the scene is built and always moved back in
        // finally. The plug-in only logs the failure and still serves effects that do not need the
        // bundle.
        string food = Path.Combine(AppContext.BaseDirectory, "food");
        File.Move(food, food + ".away", true);
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Output can come from other threads, so the capturing writer is wrapped to be
        // thread-safe.
        Console.SetOut(TextWriter.Synchronized(log));
        try
        {
            using var scene = new Scene();
            Assert.Contains("Failed to load AssetBundle", log.ToString());
            Assert.Equal("STATUS_SUCCESS", scene.Status("upgrade_map"));
        }
        finally
        {
            Console.SetOut(console);
            File.Move(food + ".away", food, true);
        }
    }

    [Fact]
    public void Client_ReconnectsWhenTheServerDrops()
    {
        using var scene = new Scene();
        // The server side closes the connection and then accepts the client's next attempt; the
        // following request is answered over the new socket.
        scene.Drop();
        scene.Accept();
        Assert.Equal("STATUS_SUCCESS", scene.Status("upgrade_jump"));
    }

    [Fact]
    public void Serving_RunsEffectsFailsUnknownCodesAndRetriesUntilActivated()
    {
        using var scene = new Scene();
        scene.Health.Health = 40;
        Assert.Equal("STATUS_SUCCESS", scene.Status("heal"));
        Assert.Equal(100, scene.Health.Health);

        JObject unknown = scene.Send("fly");
        Assert.Equal("STATUS_FAILURE", (string)unknown["status"]);
        Assert.Contains("fly", (string)unknown["message"]);

        // Joined as a client whose host has not answered the version check.
        PhotonNetwork.JoinRoom("Player");
        Assert.False(CrowdControlMod.modActivated);
        // RequestLoop checks activation before the code, so even the unknown "fly" gets RETRY
        // here.
        Assert.Equal("STATUS_RETRY", scene.Status("heal"));
        Assert.Equal("STATUS_RETRY", scene.Status("fly"));
    }

    [Fact]
    public void Handshake_RecordsVersionsActivatesAndTagsTheLobby()
    {
        using var scene = new Scene();
        Func<PlayerAvatar, string> listed = avatar => scene.World.Lobby.GetComponentsInChildren<MenuPlayerListed>().First(l => l.playerAvatar == avatar).playerName.text;
        // Waits until both players are listed, then gives the handshake frames to finish.
        scene.Until(() => scene.World.Lobby.GetComponentsInChildren<MenuPlayerListed>().Length == 2);
        scene.RunFor(100);
        Assert.Equal(CrowdControlMod.modVersion, CrowdControlMod.PlayerVersions["steam-1"]);
        // The host's own entry shows a HOST tag and a green version.
        Assert.StartsWith("Player <color=#331100>[HOST]</color>\n<color=#00FF00>", listed(scene.World.LocalAvatar));
        Assert.Contains(" v" + CrowdControlMod.modVersion, listed(scene.World.LocalAvatar));
        // The guest was added to the lobby too, but has announced no plug-in.
        Assert.False(CrowdControlMod.PlayerVersions.ContainsKey("steam-2"));
        Assert.Contains(" Not Found</color>", listed(scene.World.OtherAvatar));

        // The other player's plug-in announces an older version: the host records it, shown red.
        ConnectFrom(scene.World.OtherAvatar, "1.0.5.0");
        scene.Until(() => CrowdControlMod.PlayerVersions.GetValueOrDefault("steam-2") == "1.0.5.0");
        scene.RunFor(60);
        Assert.StartsWith("Guest\n<size=50%><color=#FF0000>", listed(scene.World.OtherAvatar));
        Assert.Contains(" v1.0.5.0</color>", listed(scene.World.OtherAvatar));
        ConnectFrom(scene.World.OtherAvatar, CrowdControlMod.modVersion);
        scene.Until(() => listed(scene.World.OtherAvatar).StartsWith("Guest\n<size=50%><color=#00FF00>"));
        // With the record gone, the entry falls back to red "Not Found".
        CrowdControlMod.PlayerVersions.Remove("steam-2");
        scene.RunFor(60);
        Assert.StartsWith("Guest\n<size=50%><color=#FF0000>", listed(scene.World.OtherAvatar));
        Assert.Contains(" Not Found</color>", listed(scene.World.OtherAvatar));

        // Waiting for the host: adding the player to the lobby sends CC_CONNECT; the host's answer
        // turns the plug-in on.
        CrowdControlMod.modActivated = false;
        // Re-adding the local player sends CC_CONNECT, and the host's answer turns the plug-in
        // back on.
        scene.World.Lobby.PlayerAdd(scene.World.LocalAvatar);
        scene.Until(() => CrowdControlMod.modActivated);
    }

    private static void ConnectFrom(PlayerAvatar avatar, string version)
    {
        // The message carries the actor number of the avatar's owner, set when the scene was
        // built, and is serialized to JSON for the RPC.
        var message = new NetworkMessage("CC_CONNECT", 0, avatar.photonView.Owner.ActorNumber, 0, new Dictionary<string, object> { { "version", version } });
        RPCCommands.MessageHandler.networkView.RPC("OnNetworkMessageRPC", RpcTarget.All, JsonConvert.SerializeObject(message));
    }

    [Fact]
    public void ActionQueue_RunsEveryActionEnqueuedFromOtherThreads()
    {
        using var scene = new Scene();
        int ran = 0;
        // Four threads enqueue 50000 actions each, 200000 in all. Once they finish, frames drain
        // the queue, and a total of exactly 200000 shows no action was lost or run twice.
        Thread[] threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
        {
            for (int i = 0; i < 50000; i++)
            {
                CrowdControlMod.ActionQueue.Enqueue(() => Interlocked.Increment(ref ran));
            }
        })).ToArray();
        Array.ForEach(threads, t => t.Start());
        scene.Until(() => threads.All(t => !t.IsAlive));
        scene.RunFor(60);
        Assert.Equal(200000, ran);
    }

    [Fact]
    public void UiPatches_ShowInfiniteKeepEnergyFullAndRewriteMissionText()
    {
        using var scene = new Scene();
        scene.Send("invincible", 2000);
        scene.RunFor(60);
        Assert.True(scene.Health.GodMode);
        // While invincible, the health patch shows "INFINITE" and blanks the max text.
        Assert.Equal("INFINITE", scene.World.Health.Text.text);
        Assert.Equal("", scene.World.Health.textMaxHealth.text);

        Assert.Equal("STATUS_SUCCESS", scene.Status("infinite_stamina", 2000));
        scene.Controller.sprinting = true;
        scene.Controller.EnergyCurrent = 10f;
        scene.RunFor(100);
        // With infinite stamina, energy is back at EnergyStart after frames of sprinting, and
        // again after frames of sliding.
        Assert.Equal(scene.Controller.EnergyStart, scene.Controller.EnergyCurrent);
        scene.Controller.sprinting = false;
        scene.Controller.Sliding = true;
        scene.Controller.EnergyCurrent = 10f;
        scene.RunFor(100);
        Assert.Equal(scene.Controller.EnergyStart, scene.Controller.EnergyCurrent);
        Assert.Equal("INFINITE", scene.World.Energy.Text.text);
        Assert.Equal("", scene.World.Energy.textEnergyMax.text);

        // Text starting with "CC " gets the CrowdControl label in place of that prefix; any other
        // text gets the FOCUS label.
        scene.World.Mission.MissionText("CC Boom", Color.green, Color.green, 1);
        Assert.Equal("<b>CrowdControl: </b> Boom", scene.World.Mission.Text.text);
        scene.World.Mission.MissionText("Find the loot", Color.white, Color.white, 1);
        Assert.Equal("<b>FOCUS > </b>Find the loot", scene.World.Mission.Text.text);
    }

    [Fact]
    public void TimedEffects_EndWhenTheirTimeRunsOutButNotWhilePaused()
    {
        using var scene = new Scene();
        scene.Send("invincible", Scene.Timed);
        Assert.Equal(Scene.Timed, (int)scene.Send("infinite_stamina", Scene.Timed)["timeRemaining"]);
        Assert.True(CrowdControlMod.infiniteHealth && CrowdControlMod.infiniteStamina);

        TimedThread stamina;
        lock (TimedThread.threads)
        {
            stamina = TimedThread.threads.First(t => t.type == TimedType.INFINITE_STAMINA);
        }
        // While paused, TimedThread.Run does not lower remaining, so this timer outlives the
        // invincible one.
        stamina.paused = true;
        scene.Until(() => !TimedThread.isRunning(TimedType.INVINCIBLE));
        scene.RunFor(500);
        Assert.False(CrowdControlMod.infiniteHealth);
        Assert.False(scene.Health.GodMode);
        // After invincible ends, GodMode is off and the health text shows the number "100" again.
        Assert.Equal("100", scene.World.Health.Text.text);
        Assert.True(TimedThread.isRunning(TimedType.INFINITE_STAMINA));
        Assert.True(CrowdControlMod.infiniteStamina);

        stamina.paused = false;
        scene.Until(() => !TimedThread.isRunning(TimedType.INFINITE_STAMINA));
        scene.RunFor(60);
        Assert.False(CrowdControlMod.infiniteStamina);
        // After infinite stamina ends, the energy text shows the number "40" again instead of
        // "INFINITE".
        Assert.Equal("40", scene.World.Energy.Text.text);
    }

    [Fact]
    public void Quit_StopsTheClientsLoopsAndClosesItsSocket()
    {
        using var scene = new Scene();
        // Quitting runs RunManager.OnApplicationQuit and the plug-in's patch on it, which stops
        // the client.
        EngineLoop.Quit();
        Assert.True(scene.World.Run.quitting);
        Assert.False(ControlClient.IsRunning);
        Assert.False(ControlClient.connected);
        // The server side reads end of stream within 2000 ms because Stop closed the socket.
        Assert.Null(scene.ReadLine(2000));
        // This outlasts NetworkLoop's one-second wait, so no new connection attempt follows after
        // the stop.
        scene.RunFor(1500);
        Assert.False(scene.ConnectionPending);
    }
}
