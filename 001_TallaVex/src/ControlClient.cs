/*
 * Links the plug-in to a control server over TCP at HOST and PORT and answers its effect requests.
 * NetworkLoop and RequestLoop each block until the client stops, so each needs its own thread.
 * They meet only at the static requests queue: NetworkLoop parses each received line into a
 * CrowdRequest and queues it, and RequestLoop takes requests one at a time, runs the matching
 * effect from the code map and answers through Send. Creating a client sets the shared running
 * flag; Stop clears it and closes the socket, which ends both loops and also every TimedThread
 * timer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TallaVex.Effects;

namespace TallaVex
{
    /// <summary>
    /// The link to the control server on this machine. NetworkLoop connects (and reconnects) and
    /// reads requests, one JSON object per line; RequestLoop runs each request through the effect
    /// map and writes its response back as one JSON line.
    /// </summary>
    public class ControlClient
    {
        /// <summary>
        /// Both values are read at every connect attempt, so a PORT set before the loop starts is
        /// used, and a later change applies from the next reconnect.
        /// </summary>
        public static string HOST = "127.0.0.1";
        public static int PORT = 51337;

        /// <summary>
        /// A new socket is made for each connection attempt; Send and Stop act on whichever one is
        /// current.
        /// </summary>
        public static Socket Socket;
        /// <summary>
        /// True only between a successful Connect and the loss of that connection or Stop; Send
        /// writes nothing while it is false.
        /// </summary>
        public static bool connected = false;

        /// <summary>
        /// Volatile because the two loop threads and each TimedThread.Run thread read it while Stop
        /// writes it from yet another thread.
        /// </summary>
        private static volatile bool running = false;
        /// <summary>
        /// Unbounded hand-off between the reading thread and the effect thread; requests are taken
        /// in arrival order.
        /// </summary>
        private static readonly BlockingCollection<CrowdRequest> requests = new BlockingCollection<CrowdRequest>();
        /// <summary>
        /// Serializes writes so the bytes of two responses sent from different threads never
        /// interleave on the socket.
        /// </summary>
        private static readonly object sendLock = new object();

        public static bool IsRunning => running;

        /// <summary>
        /// Maps each request code to a call that builds the effect from the request and runs it.
        /// Lookup is case-sensitive. Where several codes share one effect class, the effect gets
        /// the whole request, and the code is all that sets these entries apart, for example
        /// increase_haul and decrease_haul.
        /// </summary>
        private readonly Dictionary<string, CrowdDelegate> delegates = new Dictionary<string, CrowdDelegate>
        {
            { "heal", (client, req) => new PlayerHealEffect(client, req).Execute() },
            { "hurt", (client, req) => new PlayerHurtEffect(client, req).Execute() },
            { "kill", (client, req) => new PlayerKillEffect(client, req).Execute() },
            { "revive", (client, req) => new PlayerReviveEffect(client, req).Execute() },
            { "invincible", (client, req) => new PlayerInvincibleEffect(client, req).Execute() },
            { "infinite_stamina", (client, req) => new PlayerInfiniteStaminaEffect(client, req).Execute() },
            { "anti_gravity", (client, req) => new PlayerAntiGravityEffect(client, req).Execute() },
            { "disable_crouch", (client, req) => new PlayerDisableCrouchEffect(client, req).Execute() },
            { "disable_input", (client, req) => new PlayerDisableInputEffect(client, req).Execute() },
            { "drain_energy", (client, req) => new PlayerDrainEnergyEffect(client, req).Execute() },
            { "refill_energy", (client, req) => new PlayerRefillEnergyEffect(client, req).Execute() },
            { "feather", (client, req) => new PlayerFeatherEffect(client, req).Execute() },
            { "speed", (client, req) => new PlayerSpeedEffect(client, req).Execute() },
            { "teleport", (client, req) => new PlayerTeleportEffect(client, req).Execute() },
            { "teleport_extraction", (client, req) => new PlayerTeleportToExtractionEffect(client, req).Execute() },
            { "praise", (client, req) => new PraiseCrowdControlEffect(client, req).Execute() },
            { "spawn_Bread", (client, req) => new SpawnCustomItemEffect(client, req).Execute() },
            { "spawn_Milk", (client, req) => new SpawnCustomItemEffect(client, req).Execute() },
            { "spawn_enemy", (client, req) => new SpawnEnemyEffect(client, req).Execute() },
            { "destroy_valuable", (client, req) => new DamageRandomValuableEffect(client, req).Execute() },
            { "increase_haul", (client, req) => new UpdateHaulGoalEffect(client, req).Execute() },
            { "decrease_haul", (client, req) => new UpdateHaulGoalEffect(client, req).Execute() },
            { "upgrade_energy", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_health", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_map", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_jump", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_grabrange", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_grabstrength", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_sprint", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_throw", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
            { "upgrade_tumble", (client, req) => new UpgradePlayerEffect(client, req).Execute() },
        };

        /// <summary>
        /// The flag is static, so once any instance exists the loops and timers see the client as
        /// running.
        /// </summary>
        public ControlClient()
        {
            running = true;
        }

        /// <summary>
        /// Each pass connects, reads until the server closes the stream or an error occurs, then
        /// closes the socket and waits about one second before the next attempt. The wait checks
        /// running every 100 ms, so Stop ends it quickly.
        /// </summary>
        public void NetworkLoop()
        {
            while (running)
            {
                try
                {
                    Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Throws when nothing is listening; the catch below then logs nothing because
                    // connected is still false, and the loop waits and tries again.
                    Socket.Connect(HOST, PORT);
                    connected = true;
                    CrowdControlMod.mls.LogInfo($"Connected to the control server on port {PORT}");

                    StreamReader reader = new StreamReader(new NetworkStream(Socket), Encoding.UTF8);
                    string line;
                    // ReadLine returns null when the server closes the connection, which ends this
                    // connection's pass without an exception.
                    while (running && (line = reader.ReadLine()) != null)
                    {
                        // A line holding only the JSON literal null yields null and is skipped.
                        // Malformed JSON throws, which ends this connection, and the loop then
                        // reconnects.
                        CrowdRequest req = JsonConvert.DeserializeObject<CrowdRequest>(line);
                        if (req != null)
                        {
                            requests.Add(req);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A warning is written only when an open connection broke while the client was
                    // running; Stop clears both flags first, so the close it causes logs nothing.
                    if (running && connected)
                    {
                        CrowdControlMod.mls.LogWarning($"Control server connection lost: {e.Message}");
                    }
                }

                // Cleared before the close so Send stops writing to a socket that is about to be
                // disposed.
                connected = false;
                Socket?.Close();
                // Wait a second before reconnecting.
                for (int i = 0; i < 10 && running; i++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Each request gets exactly one response, in the order taken from the queue.
        /// </summary>
        public void RequestLoop()
        {
            while (running)
            {
                CrowdRequest req;
                // The 100 ms timeout is there so running is checked again at least that often; an
                // empty queue just loops.
                if (!requests.TryTake(out req, 100))
                {
                    continue;
                }

                CrowdResponse res;
                CrowdDelegate effect;
                // Until the plug-in is activated, every request gets RETRY before its code is even
                // looked up, unknown codes included, and no effect runs.
                if (!CrowdControlMod.modActivated)
                {
                    res = new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "Waiting for the host's version check.");
                }
                else if (req.code != null && delegates.TryGetValue(req.code, out effect))
                {
                    try
                    {
                        // An exception thrown by an effect becomes a FAILURE answer with its
                        // message, so one bad effect does not end this thread.
                        res = effect(this, req);
                    }
                    catch (Exception e)
                    {
                        CrowdControlMod.mls.LogError($"Effect {req.code} failed: {e}");
                        res = new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, e.Message);
                    }
                }
                else
                {
                    // A null code falls through here as well, giving a message with an empty code.
                    res = new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, $"Unknown effect code: {req.code}");
                }

                Send(res);
            }
        }

        /// <summary>
        /// Serialized outside the lock; the trailing newline makes each response one line, the same
        /// framing the requests arrive in.
        /// </summary>
        public void Send(CrowdResponse res)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res) + "\n");
            lock (sendLock)
            {
                try
                {
                    // The socket can still close between this check and the write; that exception
                    // is caught and logged, and the response is lost.
                    if (connected)
                    {
                        Socket.Send(data);
                    }
                }
                catch (Exception e)
                {
                    CrowdControlMod.mls.LogWarning($"Failed to send response {res.id}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Clearing running first makes both loops and all timers stop at their next check. Closing
        /// the socket unblocks a ReadLine that would otherwise keep NetworkLoop waiting for server
        /// input.
        /// </summary>
        public void Stop()
        {
            running = false;
            connected = false;
            Socket?.Close();
        }
    }
}
