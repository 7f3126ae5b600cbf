// Stand-in for the game's classes that the effect pack calls: the game manager and its reward
// manager, the player with stats, consumables, guns and dodge rolls, health, enemies, projectiles
// and the damage enums. Patched methods are NoInlining and run where the game runs them: AIActor and
// Projectile Update by the frame loop, AdjustInputVector and StartDodgeRoll from the player's Update.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public struct IntVector2
{
    public int x, y;
    public IntVector2(int x, int y) { this.x = x; this.y = y; }
}

public enum CoreDamageTypes { None }

public enum DamageCategory { Normal, Unstoppable }

public class GameManager : MonoBehaviour
{
    public enum LevelOverrideState { NONE, END_TIMES }

    public static GameManager Instance { get; private set; }
    public PlayerController PrimaryPlayer;
    public LevelOverrideState CurrentLevelOverrideState;
    public RewardManager RewardManager = new RewardManager();

    private void Awake() => Instance = this;
}

public class RewardManager
{
    private static readonly string[] qualities = { "D", "C", "B", "A", "S" };

    /// <summary>Places a chest of random quality at the spot.</summary>
    public Chest SpawnTotallyRandomChest(IntVector2 position)
    {
        Chest chest = new GameObject("Chest").AddComponent<Chest>();
        chest.transform.position = new Vector3(position.x, position.y, 0);
        chest.quality = qualities[UnityEngine.Random.Range(0, qualities.Length)];
        return chest;
    }
}

public class Chest : MonoBehaviour
{
    public string quality;
}

public class PlayerStats
{
    public enum StatType { Accuracy, Damage, ReloadSpeed, PlayerBulletScale }

    private readonly Dictionary<StatType, float> baseValues = new Dictionary<StatType, float>();

    public void SetBaseStatValue(StatType stat, float value, PlayerController owner) => baseValues[stat] = value;
    public float GetBaseStatValue(StatType stat) => baseValues.TryGetValue(stat, out float v) ? v : 1f;
}

public class PlayerConsumables
{
    public int Currency, KeyBullets;
}

public class Gun
{
    public string name;
    public bool InfiniteAmmo, StarterGunForAchievement, CanBeDropped = true;

    public bool CanActuallyBeDropped(PlayerController owner) => CanBeDropped;
}

public class GunInventory
{
    public readonly List<Gun> AllGuns = new List<Gun>();
}

public class HealthHaver : MonoBehaviour
{
    public float currentHealth = 3, maxHealth = 3, Armor;

    public float GetCurrentHealth() => currentHealth;
    public float GetMaxHealth() => maxHealth;
    public void ForceSetCurrentHealth(float value) => currentHealth = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes = CoreDamageTypes.None,
        DamageCategory damageCategory = DamageCategory.Normal, bool ignoreInvulnerabilityFrames = false, object hitCollider = null, bool ignoreDamageCaps = false)
    {
        currentHealth = Mathf.Max(0, currentHealth - damage);
    }
}

public class AIActor : MonoBehaviour
{
    public string EnemyGuid;
    public Vector2 EnemyScale = Vector2.one;
    public HealthHaver healthHaver => GetComponent<HealthHaver>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => transform.localScale = new Vector3(EnemyScale.x, EnemyScale.y, 1);
}

public class ProjectileData
{
    public float range = 30;
}

public class Projectile : MonoBehaviour
{
    public Vector2 Direction = new Vector2(1, 0);
    public float Speed = 10;
    public ProjectileData baseData = new ProjectileData();
    private float travelled;

    /// <summary>Flies along Direction; gone once it has travelled its range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector2 step = Direction.normalized * Speed * Time.deltaTime;
        transform.position += (Vector3)step;
        travelled += step.magnitude;
        if (travelled >= baseData.range) Destroy(gameObject);
    }
}

public class PlayerController : MonoBehaviour
{
    public enum EscapeSealedRoomStyle { TELEPORTER }

    public PlayerStats stats = new PlayerStats();
    public PlayerConsumables carriedConsumables = new PlayerConsumables();
    public GunInventory inventory = new GunInventory();
    public Gun CurrentGun;
    public int Blanks, BlanksUsed;
    public bool IsOnFire;
    public RoomHandler PreviousRoom;
    private RoomHandler currentRoom;

    // The player's input (the host sets it) and the roll the player is doing.
    public Vector2 moveInput;
    public bool rollPressed;
    public bool IsDodgeRolling;
    public float rollSpeed;
    public int rollCount;
    private Vector2 rollDirection;
    private float moveSpeed = 5, dodgeRollSpeed = 12, rollTimeLeft;

    public HealthHaver healthHaver => GetComponent<HealthHaver>();

    /// <summary>Entering a room makes the one left the previous room.</summary>
    public RoomHandler CurrentRoom
    {
        get => currentRoom;
        set { PreviousRoom = currentRoom; currentRoom = value; }
    }

    private void Update()
    {
        Vector2 move = AdjustInputVector(moveInput);
        if (IsDodgeRolling)
        {
            transform.position += (Vector3)(rollDirection.normalized * rollSpeed * Time.deltaTime);
            rollTimeLeft -= Time.deltaTime;
            IsDodgeRolling = rollTimeLeft > 0;
        }
        else transform.position += (Vector3)(move * moveSpeed * Time.deltaTime);
        if (!rollPressed) return;
        rollPressed = false;
        StartDodgeRoll(move);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 AdjustInputVector(Vector2 rawInput) => rawInput.magnitude > 1 ? rawInput.normalized : rawInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeRollSpeed() => dodgeRollSpeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDodgeRoll(Vector2 direction)
    {
        IsDodgeRolling = true;
        rollDirection = direction;
        rollSpeed = GetDodgeRollSpeed();
        rollTimeLeft = 0.5f;
        rollCount++;
    }

    public void ForceStartDodgeRoll(Vector2 direction) => StartDodgeRoll(direction);
    public void ForceStopDodgeRoll() => IsDodgeRolling = false;

    /// <summary>Sets off a blank if the player holds one.</summary>
    public void ForceConsumableBlank()
    {
        if (Blanks <= 0) return;
        Blanks--;
        BlanksUsed++;
    }

    /// <summary>Swaps the current gun for another one held.</summary>
    public void ChangeToRandomGun()
    {
        List<Gun> others = inventory.AllGuns.FindAll(g => g != CurrentGun);
        if (others.Count > 0) CurrentGun = others[UnityEngine.Random.Range(0, others.Count)];
    }

    /// <summary>Drops the gun on the floor where the player stands.</summary>
    public void ForceDropGun(Gun gun)
    {
        inventory.AllGuns.Remove(gun);
        if (CurrentGun == gun) CurrentGun = inventory.AllGuns.Count > 0 ? inventory.AllGuns[0] : null;
        new GameObject(gun.name).transform.position = transform.position;
    }

    /// <summary>Takes the player to the target room, or to the previous one.</summary>
    public void EscapeRoom(EscapeSealedRoomStyle style, bool resetCurrentRoomClearData, RoomHandler targetRoom = null)
    {
        RoomHandler target = targetRoom ?? PreviousRoom;
        if (target == null) throw new InvalidOperationException("no room to escape to");
        CurrentRoom = target;
        transform.position = target.Center;
    }
}

namespace Dungeonator
{
    public class RoomHandler
    {
        public enum RewardLocationStyle { CameraCenter }

        public readonly string name;
        public readonly IntVector2 basePosition, dimensions;
        public readonly List<AIActor> activeEnemies = new List<AIActor>();

        public RoomHandler(string name, IntVector2 basePosition, IntVector2 dimensions)
        {
            this.name = name;
            this.basePosition = basePosition;
            this.dimensions = dimensions;
        }

        public Vector3 Center => new Vector3(basePosition.x + dimensions.x / 2f, basePosition.y + dimensions.y / 2f, 0);

        /// <summary>The free spot for a reward of that size: the room's middle.</summary>
        public IntVector2 GetBestRewardLocation(IntVector2 rewardSize, RewardLocationStyle locationStyle, bool giveChestBuffer) =>
            new IntVector2(basePosition.x + (dimensions.x - rewardSize.x) / 2, basePosition.y + (dimensions.y - rewardSize.y) / 2);

        public AIActor AddSpecificEnemyToRoomProcedurally(string enemyGuid, bool reinforcementSpawn)
        {
            var go = new GameObject("Enemy " + enemyGuid);
            go.transform.position = Center;
            go.AddComponent<HealthHaver>();
            AIActor enemy = go.AddComponent<AIActor>();
            enemy.EnemyGuid = enemyGuid;
            activeEnemies.Add(enemy);
            return enemy;
        }
    }
}

namespace Brave.BulletScript
{
    /// <summary>A bullet of an enemy bullet script; Direction is in degrees.</summary>
    public class Bullet
    {
        public float Speed, Direction;
        public Vector2 Position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoTick()
        {
            double angle = Direction * Mathf.Deg2Rad;
            Position += new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * Speed * Time.deltaTime;
        }
    }

    /// <summary>Runs a bullet script: ticks each of its bullets every frame.</summary>
    public class BulletScriptRunner : MonoBehaviour
    {
        public readonly List<Bullet> bullets = new List<Bullet>();

        private void Update()
        {
            foreach (Bullet bullet in bullets) bullet.DoTick();
        }
    }
}
