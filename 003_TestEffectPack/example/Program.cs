// The start of 003: a game scene with a primary player, the effect framework stand-in loading the
// pack's assembly, sign-in, then each effect ID given on the command line bought in turn, with
// frames run while timed ones last. Prints each result and the state that changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brave.BulletScript;
using Dungeonator;
using ML_CrowdControl.Classes;
using ML_CrowdControl.Effects.Data;
using UnityEngine;
using WarpWorld.CrowdControl;

/// <summary>
/// A fixed scene for effects to act on. The player starts with 4 max health, 1 armor, 2 blanks, 1
/// key, 30 money and three guns. One enemy stands in the Hall, and there is a bullet script.
/// Expected values in the tests start from these numbers.
/// </summary>
public class Scene
{
    public EffectPackHost Host;
    public PlayerController Player;
    public AIActor Enemy;
    public RoomHandler Entrance, Hall;
    public BulletScriptRunner BulletScript;
    public List<Gun> Guns = new List<Gun>();
    public Projectile LastShot;
    private Vector3 lastPosition;
    public int UnpressedRolls;
    private string lastRoll = "none", lastHit = "none";

    public static Scene Build()
    {
        // Clearing first keeps objects from an earlier scene out of FindObjectsOfType counts.
        EngineLoop.Clear();
        var scene = new Scene();
        GameManager game = new GameObject("Game Manager").AddComponent<GameManager>();
        var playerObject = new GameObject("Player");
        HealthHaver health = playerObject.AddComponent<HealthHaver>();
        health.maxHealth = 4;
        health.Armor = 1;
        PlayerController player = scene.Player = game.PrimaryPlayer = playerObject.AddComponent<PlayerController>();
        player.Blanks = 2;
        player.carriedConsumables.KeyBullets = 1;
        player.carriedConsumables.Currency = 30;
        scene.Guns.Add(new Gun { name = "Pistol", StarterGunForAchievement = true, InfiniteAmmo = true, CanBeDropped = false });
        scene.Guns.Add(new Gun { name = "Shotgun" });
        scene.Guns.Add(new Gun { name = "Crossbow" });
        player.inventory.AllGuns.AddRange(scene.Guns);
        // The Shotgun starts as the current gun. Of the three, only the Pistol cannot be dropped
        // and has infinite ammo.
        player.CurrentGun = scene.Guns[1];
        scene.Entrance = new RoomHandler("Entrance", new IntVector2(0, 0), new IntVector2(10, 10));
        scene.Hall = new RoomHandler("Hall", new IntVector2(10, 0), new IntVector2(16, 12));
        // Entering the Entrance, then the Hall, leaves the Entrance as the previous room.
        player.CurrentRoom = scene.Entrance;
        player.CurrentRoom = scene.Hall;
        player.transform.position = scene.Hall.Center;
        player.moveInput = new Vector2(1, 0);
        scene.Enemy = scene.Hall.AddSpecificEnemyToRoomProcedurally("bullet", false);
        // With 10000 health, one hit a second never kills the enemy during a run.
        scene.Enemy.healthHaver.maxHealth = scene.Enemy.healthHaver.currentHealth = 10000;
        scene.BulletScript = new GameObject("Bullet Script").AddComponent<BulletScriptRunner>();
        scene.Shoot();
        scene.Host = new GameObject("Effect Framework").AddComponent<EffectPackHost>();
        scene.Host.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TestEffectPack.dll")));
        // Fifty frames include one shoot, roll and hit tick before any effect is bought.
        for (int i = 0; i < 50; i++) scene.Frame();
        return scene;
    }

    /// <summary>The enemy fires a projectile and its bullet script a bullet, both at the player.</summary>
    public void Shoot()
    {
        LastShot = new GameObject("Enemy Projectile").AddComponent<Projectile>();
        LastShot.transform.position = Enemy.transform.position + new Vector3(2, 0, 0);
        LastShot.Direction = new Vector2(-1, 0);
        BulletScript.bullets.Add(new Bullet { Speed = 8, Direction = 180, Position = Enemy.transform.position });
        // Only the three newest script bullets are kept.
        if (BulletScript.bullets.Count > 3) BulletScript.bullets.RemoveAt(0);
    }

    /// <summary>One frame. The player holds right; every second the enemy shoots, the player rolls
    /// and lands a shot on the enemy.</summary>
    public void Frame()
    {
        lastPosition = Player.transform.position;
        // One frame in 50 is a second's tick: frames 49, 99, and so on. At 0.02 s per frame that
        // is once a second.
        bool second = Time.frameCount % 50 == 49;
        int rolls = Player.rollCount;
        // These are captured before stepping so the roll and hit results compare before and after.
        float enemyHealth = Enemy.healthHaver.GetCurrentHealth();
        if (second)
        {
            Shoot();
            Player.rollPressed = true;
            Enemy.healthHaver.ApplyDamage(1, Vector2.zero, "Player");
            // With invincible enemies this reads "took no damage".
            lastHit = Enemy.healthHaver.GetCurrentHealth() < enemyHealth ? "took 1 damage" : "took no damage";
        }
        EngineLoop.Step();
        // Rolls started on frames without a press are tallied here; forced rolls raise this count.
        if (second) lastRoll = Player.rollCount > rolls ? $"speed {Player.rollSpeed}" : "did not start";
        else UnpressedRolls += Player.rollCount - rolls;
    }

    /// <summary>Buys an effect and runs frames until the framework is done with it; calls during()
    /// once while a timed one runs (after 3 s, or just before its end).</summary>
    public CCEffectInstance Buy(string id, Action during = null)
    {
        CCEffectInstance purchase = Host.Buy(id);
        int runFrames = 0;
        while (!purchase.Done)
        {
            Frame();
            // Only frames while the effect runs count toward the 3 s.
            if (!purchase.Running || during == null) continue;
            // 150 frames is 3 s. TimeLeft catches effects shorter than that just before they end.
            if (++runFrames == 150 || purchase.TimeLeft <= 0.1f)
            {
                during();
                // Clearing the callback means it runs at most once.
                during = null;
            }
        }
        return purchase;
    }

    public Dictionary<string, string> State()
    {
        HealthHaver health = Player.healthHaver;
        var state = new Dictionary<string, string>
        {
            ["health"] = $"{health.GetCurrentHealth()}/{health.GetMaxHealth()}",
            ["armor"] = $"{health.Armor}",
            ["blanks"] = $"{Player.Blanks} (set off so far: {Player.BlanksUsed})",
            ["keys"] = $"{Player.carriedConsumables.KeyBullets}",
            ["money"] = $"{Player.carriedConsumables.Currency}",
            ["current gun"] = Player.CurrentGun?.name ?? "none",
            ["guns held"] = string.Join(", ", Player.inventory.AllGuns.Select(g => g.name + (g.InfiniteAmmo ? " (infinite ammo)" : ""))),
            ["guns on the floor"] = string.Join(", ", Guns.Where(g => GameObject.Find(g.name) != null).Select(g => g.name)),
            ["room"] = $"{Player.CurrentRoom?.name} (previous: {Player.PreviousRoom?.name})",
            ["on fire"] = $"{Player.IsOnFire}",
            ["moving"] = $"{((Vector2)(Player.transform.position - lastPosition)).normalized}",
            ["last roll"] = lastRoll,
            ["rolls not pressed for"] = $"{UnpressedRolls}",
            ["enemies"] = $"{UnityEngine.Object.FindObjectsOfType<AIActor>().Length}",
            ["enemy scale"] = $"{Enemy.transform.localScale}",
            ["enemy, last shot"] = lastHit,
            ["chests"] = string.Join(", ", UnityEngine.Object.FindObjectsOfType<Chest>().Select(c => $"{c.quality} at {c.transform.position}")),
            ["enemy projectile"] = LastShot == null ? "none" : $"speed {LastShot.Speed}, direction {LastShot.Direction}, range {LastShot.baseData.range}",
            ["script bullet"] = $"speed {BulletScript.bullets.Last().Speed}, direction {BulletScript.bullets.Last().Direction}",
        };
        // Adds one entry per stat type, so any stat change shows.
        foreach (PlayerStats.StatType stat in Enum.GetValues(typeof(PlayerStats.StatType)))
            state["stat " + stat] = $"{Player.stats.GetBaseStatValue(stat)}";
        return state;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        Scene scene = Scene.Build();
        Console.WriteLine($"Loaded the pack for {scene.Host.Game.GameName}: {scene.Host.Effects.Count} effects");
        scene.Host.SignIn("Example Streamer", "example-session-token");
        if (args.Length == 0)
        {
            Console.WriteLine("Give effect IDs to buy: " + string.Join(" ", scene.Host.Effects.Keys));
            // With no IDs given, the program lists the effects and exits with 1.
            return 1;
        }
        foreach (string id in args)
        {
            if (!scene.Host.Effects.ContainsKey(id))
            {
                Console.WriteLine($"{id}: no such effect");
                continue;
            }
            Dictionary<string, string> before = scene.State(), during = null;
            CCEffectInstance purchase = scene.Buy(id, () => during = scene.State());
            // The duration is printed only for timed effects that succeeded.
            string ran = purchase.Result != EffectResult.Success ? ", gave up" : scene.Host.Data[id] is MLCC_TimedEffectData timed ? $", ran {timed.Duration} s" : "";
            Console.WriteLine($"{id}: {purchase.Result} after {purchase.Attempts} tries{ran}");
            if (during != null) PrintChanges("while running", before, during);
            PrintChanges("after", before, scene.State());
        }
        return 0;
    }

    private static void PrintChanges(string when, Dictionary<string, string> before, Dictionary<string, string> now)
    {
        // Both dictionaries come from State(), so every key in one is in the other.
        foreach (var pair in now.Where(p => before[p.Key] != p.Value))
            Console.WriteLine($"  {when}: {pair.Key}: {before[pair.Key]} -> {pair.Value}");
    }
}
