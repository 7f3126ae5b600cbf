// Stand-in for the game's managers: the run (quit), the network-side manager (per-player
// upgrades), the network start, the director's player list and the chat that possessed players
// speak through.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public bool quitting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit() => quitting = true;
}

public class PunManager : MonoBehaviour
{
    /// <summary>Upgrades bought so far, per steamID and upgrade.</summary>
    public readonly Dictionary<(string steamID, string upgrade), int> upgrades = new Dictionary<(string, string), int>();
    public int frames;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => frames++;

    private void Upgrade(string steamID, string upgrade)
    {
        upgrades.TryGetValue((steamID, upgrade), out int count);
        upgrades[(steamID, upgrade)] = count + 1;
    }

    public void UpgradePlayerEnergy(string steamID) => Upgrade(steamID, "Energy");
    public void UpgradePlayerHealth(string steamID) => Upgrade(steamID, "Health");
    public void UpgradeMapPlayerCount(string steamID) => Upgrade(steamID, "MapPlayerCount");
    public void UpgradePlayerExtraJump(string steamID) => Upgrade(steamID, "ExtraJump");
    public void UpgradePlayerGrabRange(string steamID) => Upgrade(steamID, "GrabRange");
    public void UpgradePlayerGrabStrength(string steamID) => Upgrade(steamID, "GrabStrength");
    public void UpgradePlayerSprintSpeed(string steamID) => Upgrade(steamID, "SprintSpeed");
    public void UpgradePlayerThrowStrength(string steamID) => Upgrade(steamID, "ThrowStrength");
    public void UpgradePlayerTumbleLaunch(string steamID) => Upgrade(steamID, "TumbleLaunch");
}

public class NetworkManager : MonoBehaviour
{
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => started = true;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

/// <summary>Possessed chat: lines said between ScheduleStart and ScheduleEnd show together; a self
/// destruction kills the local avatar on the next frame.</summary>
public class ChatManager : MonoBehaviour
{
    public enum PossessChatID { None, Emote }

    public static ChatManager instance;
    public readonly List<string> chatLog = new List<string>();
    private readonly List<string> scheduled = new List<string>();
    private bool scheduling;
    private bool selfDestruct;

    private void Awake() => instance = this;

    public void PossessChatScheduleStart(int messagePriority)
    {
        lock (chatLog) scheduling = true;
    }

    public void PossessChat(PossessChatID chatID, string message, float typingSpeed, Color color, float delay, bool otherChannel)
    {
        lock (chatLog) (scheduling ? scheduled : chatLog).Add(message);
    }

    public void PossessChatScheduleEnd()
    {
        lock (chatLog)
        {
            scheduling = false;
            chatLog.AddRange(scheduled);
            scheduled.Clear();
        }
    }

    public void PossessSelfDestruction() => selfDestruct = true;

    private void Update()
    {
        if (selfDestruct)
        {
            selfDestruct = false;
            PlayerAvatar.Local?.Die();
        }
    }
}
