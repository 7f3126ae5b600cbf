// Shared start for the 001_TallaVex tests: the example's scene (ExampleScene.Build: game scene,
// plug-in loaded, room created as master client) with the plug-in connected to a control server
// that the test plays. Frames run on the test thread (the main thread) while it waits.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using TallaVex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Plug-in")]
public class PluginCollection { }

public sealed class Scene : IDisposable
{
    /// <summary>The tests' timed-effect length (ms): long enough that a busy machine still
    /// answers and checks while the effect runs.</summary>
    public const int Timed = 3000;

    public readonly ExampleScene World;
    private readonly TcpListener listener;
    private TcpClient server;
    private StreamReader reader;
    private StreamWriter writer;
    private int nextId;

    public Scene()
    {
        CrowdControlMod.PlayerVersions.Clear();
        CrowdControlMod.ActionQueue.Clear();
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ControlClient.PORT = ((IPEndPoint)listener.LocalEndpoint).Port;

        World = ExampleScene.Build();
        Accept();
    }

    /// <summary>Waits for the plug-in to connect to the test's server.</summary>
    public void Accept()
    {
        Task<TcpClient> accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(5000), "the plug-in did not connect");
        server = accept.Result;
        reader = new StreamReader(server.GetStream(), Encoding.UTF8);
        writer = new StreamWriter(server.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Until(() => ControlClient.connected);
    }

    /// <summary>The server side drops the connection.</summary>
    public void Drop() => server.Dispose();

    public PlayerHealth Health => World.LocalAvatar.GetComponent<PlayerHealth>();
    public PlayerController Controller => World.LocalAvatar.GetComponent<PlayerController>();
    /// <summary>Whether the plug-in is trying to connect again.</summary>
    public bool ConnectionPending => listener.Pending();

    /// <summary>Sends one request as the control server does and steps frames until its response comes.</summary>
    public JObject Send(string code, int duration = 0)
    {
        writer.WriteLine(new JObject { ["id"] = ++nextId, ["code"] = code, ["duration"] = duration }.ToString(Newtonsoft.Json.Formatting.None));
        string line = ReadLine();
        Assert.NotNull(line);
        return JObject.Parse(line);
    }

    /// <summary>The status of the response to one request.</summary>
    public string Status(string code, int duration = 0) => (string)Send(code, duration)["status"];

    /// <summary>The next line from the plug-in, or null once it has closed the connection.</summary>
    public string ReadLine(int timeoutMs = 10000)
    {
        Task<string> read = reader.ReadLineAsync();
        Until(() => read.IsCompleted, timeoutMs);
        return read.Result;
    }

    /// <summary>Steps frames at the example's rate for a span of real time.</summary>
    public void RunFor(int ms)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms)
        {
            Frame();
        }
    }

    /// <summary>Steps frames until the condition holds (fails after the timeout).</summary>
    public void Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out waiting in the scene");
            Frame();
        }
    }

    private static void Frame()
    {
        EngineLoop.Step(0.02f);
        Thread.Sleep(20);
    }

    /// <summary>Quits as the game does (if the test hasn't), waits for the plug-in's threads and
    /// timers to end, removes its patches and empties the scene.</summary>
    public void Dispose()
    {
        if (ControlClient.IsRunning)
        {
            EngineLoop.Quit();
        }
        var clock = Stopwatch.StartNew();
        while (TimedThread.threads.Count > 0 && clock.ElapsedMilliseconds < 2000)
        {
            Thread.Sleep(10);
        }
        // The client's loops notice the stop within 100 ms.
        Thread.Sleep(300);
        var harmony = (Harmony)AccessTools.Field(typeof(CrowdControlMod), "harmony").GetValue(World.Plugin);
        harmony.UnpatchAll(harmony.Id);
        server.Dispose();
        listener.Stop();
        PhotonNetwork.Disconnect();
        EngineLoop.Clear();
    }
}
