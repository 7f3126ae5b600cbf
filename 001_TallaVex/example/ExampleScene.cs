// The host's part for 001_TallaVex: a small game scene, the plug-in added as the mod loader adds
// it, and the room created with this process as master client.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TallaVex;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds a scene holding the objects the plug-in's patches and effects work on, and reads back
/// what they show on screen. Build creates the singleton managers and two avatars in the game
/// director's player list, with only the local one given a PlayerController. It also creates the
/// health, energy and mission texts, a lobby page, an extraction point with two valuables near the
/// local avatar, and an enemy prefab registered with PhotonNetwork. It then adds the plug-in, runs
/// one frame and only after that creates the room, so this process is master client. Texts turns
/// the current UI strings into labelled lines, one per element or lobby entry.
/// </summary>
public class ExampleScene
{
    /// <summary>
    /// LocalAvatar stays at the origin; OtherAvatar is 10 units along x and is the only other entry
    /// in the player list, so a teleport onto another player lands at (10, 0, 0).
    /// </summary>
    public PlayerAvatar LocalAvatar;
    public PlayerAvatar OtherAvatar;
    public ExtractionPoint Extraction;
    /// <summary>
    /// A valuable broken by an effect is destroyed, and with Unity's overloaded equality its entry
    /// here then compares equal to null; that is how the list can be used to count breaks.
    /// </summary>
    public List<GameObject> Valuables = new List<GameObject>();
    public HealthUI Health;
    public EnergyUI Energy;
    public MissionUI Mission;
    public MenuPageLobby Lobby;
    public RunManager Run;
    public CrowdControlMod Plugin;

    public static ExampleScene Build()
    {
        var scene = new ExampleScene();
        GameDirector director = new GameObject("GameDirector").AddComponent<GameDirector>();
        scene.Run = new GameObject("RunManager").AddComponent<RunManager>();
        new GameObject("PunManager").AddComponent<PunManager>();
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("ChatManager").AddComponent<ChatManager>();
        new GameObject("EnemyDirector").AddComponent<EnemyDirector>();

        // The steamID strings are the keys under which player versions and upgrades are stored.
        scene.LocalAvatar = Avatar("Player", "steam-1", Vector3.zero);
        scene.LocalAvatar.gameObject.AddComponent<PlayerController>();
        scene.OtherAvatar = Avatar("Guest", "steam-2", new Vector3(10f, 0f, 0f));
        director.PlayerList.Add(scene.LocalAvatar);
        director.PlayerList.Add(scene.OtherAvatar);

        scene.Health = new GameObject("HealthUI").AddComponent<HealthUI>();
        // Each stat has a value text and a separate max text; Texts joins the two with no
        // separator.
        scene.Health.Text = Text("Health");
        scene.Health.textMaxHealth = Text("Health Max");
        scene.Energy = new GameObject("EnergyUI").AddComponent<EnergyUI>();
        scene.Energy.Text = Text("Energy");
        scene.Energy.textEnergyMax = Text("Energy Max");
        scene.Mission = new GameObject("MissionUI").AddComponent<MissionUI>();
        scene.Mission.Text = Text("Mission");
        scene.Lobby = new GameObject("Lobby Page").AddComponent<MenuPageLobby>();

        scene.Extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        scene.Extraction.transform.position = new Vector3(0f, 0f, 30f);
        // A goal of 1000 makes a ten percent change come out as whole numbers: 1100 up or 900
        // down.
        scene.Extraction.haulGoal = 1000;
        // The two valuables lie 2 and 3 units from the local avatar at the origin, so both are
        // within 5 units of it.
        foreach (Vector3 at in new[] { new Vector3(2f, 0f, 0f), new Vector3(0f, 0f, 3f) })
        {
            var valuable = new GameObject("Valuable Vase") { tag = "Phys Grab Object" };
            valuable.transform.position = at;
            valuable.AddComponent<SphereCollider>();
            valuable.AddComponent<PhysGrabObjectImpactDetector>();
            scene.Valuables.Add(valuable);
        }

        GameObject robe = GameObject.CreateAsset("Enemy - Robe");
        robe.AddComponent<EnemyParent>();
        robe.AddComponent<EnemyRobe>();
        robe.AddComponent<PhotonView>();
        // The prefab is registered under this resource path, so a network instantiate by that path
        // can produce a robe enemy.
        PhotonNetwork.RegisterPrefab("enemies/Enemy - Robe", robe);

        // The mod loader adds the plug-in; the first frame starts the network manager.
        scene.Plugin = new GameObject("Mod Loader").AddComponent<CrowdControlMod>();
        EngineLoop.Step();
        PhotonNetwork.CreateRoom("Player");
        // Giving the guest avatar's view an owner gives it an actor number, which network messages
        // from that player can carry.
        scene.OtherAvatar.photonView.Owner = PhotonNetwork.AddPlayer("Guest");
        return scene;
    }

    /// <summary>
    /// The same name serves as the GameObject's name and as the avatar's playerName.
    /// </summary>
    private static PlayerAvatar Avatar(string name, string steamID, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        go.AddComponent<PlayerHealth>();
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.steamID = steamID;
        return avatar;
    }

    private static TextMeshProUGUI Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();

    /// <summary>The on-screen texts: mission, health, energy and each lobby entry.</summary>
    public List<string> Texts()
    {
        // Health and energy lines join value and max text, so a max text patched to empty leaves
        // for example "health: INFINITE".
        var texts = new List<string>
        {
            "mission: " + Mission.Text.text,
            "health: " + Health.Text.text + Health.textMaxHealth.text,
            "energy: " + Energy.Text.text + Energy.textEnergyMax.text,
        };
        // Lobby names contain line breaks; replacing each with a space keeps every entry on one
        // output line.
        texts.AddRange(Lobby.GetComponentsInChildren<MenuPlayerListed>().Select(l => "lobby: " + l.playerName.text.Replace("\n", " ")));
        return texts;
    }
}
