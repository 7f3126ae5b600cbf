// The retries the effects' checks give, and the rules of the pack's Harmony patches, on the
// example's scene.
using System;
using System.Linq;
using Brave.BulletScript;
using TestEffectPack;
using UnityEngine;
using WarpWorld.CrowdControl;
using Xunit;

/// <summary>
/// Shares the collection with EffectTests so it runs serially over the same static flags in Base.
/// </summary>
[Collection("TestEffectPack")]
public class RuleTests : PackTest
{
    /// <summary>The first answer only: the framework gives up at once instead of retrying.</summary>
    private EffectResult Answer(string id)
    {
        // With a window of 0 the framework does not retry, so Result is the effect's first answer.
        // It is set on every call because ExclusiveEffectsRetryWhileAnotherRuns sets it to 5.
        scene.Host.RetryWindow = 0;
        return scene.Buy(id).Result;
    }

    [Fact]
    public void RetriedUntilTheBlockerEnds()
    {
        Player.healthHaver.Armor = 0;
        CCEffectInstance purchase = scene.Host.Buy("TakeArmor");
        // The effect is asked again each frame while armor is 0, so after 10 frames it is still
        // Retry and not done.
        for (int i = 0; i < 10; i++) scene.Frame();
        Assert.Equal(EffectResult.Retry, purchase.Result);
        Assert.False(purchase.Done);
        Player.healthHaver.Armor = 1;
        scene.Frame();
        Assert.True(purchase.Done);
        Assert.Equal(EffectResult.Success, purchase.Result);
        // 10 refused frames plus the one that succeeds give 11 attempts, one per frame.
        Assert.Equal(11, purchase.Attempts);
        Assert.Equal(0, Player.healthHaver.Armor);
    }

    [Fact]
    public void RetriesWhenNothingToTakeOrGive()
    {
        Player.healthHaver.Armor = 0;
        Player.Blanks = 0;
        Player.carriedConsumables.KeyBullets = 0;
        Player.carriedConsumables.Currency = 0;
        foreach (string id in new[] { "TakeArmor", "TakeBlank", "TakeaKey", "TakeMoneyLarge", "TakeMoneySmall" })
            Assert.Equal(EffectResult.Retry, Answer(id));
        Player.healthHaver.currentHealth = 4;
        // At 4 health healing is refused, and 1 health is too low for damage. Both give the
        // temporary answer, and the health is left as it was.
        Assert.Equal(EffectResult.RetryTemporary, Answer("HealPlayer"));
        Player.healthHaver.currentHealth = 1;
        Assert.Equal(EffectResult.RetryTemporary, Answer("DamagePlayer"));
        Assert.Equal(1, Player.healthHaver.GetCurrentHealth());
        // Dropping is refused while Guns[0] is the current gun, and again when only one gun is
        // left, which stays in the inventory.
        Player.CurrentGun = scene.Guns[0];
        Assert.Equal(EffectResult.RetryTemporary, Answer("DropCurrentGun"));
        Player.inventory.AllGuns.RemoveRange(0, 2);
        Assert.Equal(EffectResult.RetryTemporary, Answer("DropCurrentGun"));
        Assert.Single(Player.inventory.AllGuns);
        // Without carried consumables, giving money or keys gets RetryTemporary instead of
        // throwing.
        Player.carriedConsumables = null;
        Assert.Equal(EffectResult.RetryTemporary, Answer("GiveMoneySmall"));
        Assert.Equal(EffectResult.RetryTemporary, Answer("GiveKey"));
    }

    [Fact]
    public void RetriesWithoutAPlayerOrAWayOut()
    {
        Player.PreviousRoom = null;
        Assert.Equal(EffectResult.RetryTemporary, Answer("EscapeRoom"));
        // In the END_TIMES level state, spawning a chest gets Retry, while escaping, dropping and
        // rerolling get RetryTemporary.
        GameManager.Instance.CurrentLevelOverrideState = GameManager.LevelOverrideState.END_TIMES;
        Assert.Equal(EffectResult.Retry, Answer("SpawnChest"));
        foreach (string id in new[] { "EscapeRoom", "DropCurrentGun", "RerollGuns" })
            Assert.Equal(EffectResult.RetryTemporary, Answer(id));
        // With no primary player, Base.isReady() is false. Some effects answer Retry and others
        // RetryTemporary, as listed here.
        GameManager.Instance.PrimaryPlayer = null;
        foreach (string id in new[] { "PlayerOnFire", "SpawnEnemy", "UseBlank" })
            Assert.Equal(EffectResult.Retry, Answer(id));
        foreach (string id in new[] { "RerollGuns", "GiveArmor", "InvincibleEnemies" })
            Assert.Equal(EffectResult.RetryTemporary, Answer(id));
    }

    [Fact]
    public void ExclusiveEffectsRetryWhileAnotherRuns()
    {
        (string running, string[] blocked)[] cases =
        {
            ("FastBullets", new[] { "SlowBullets", "FastBullets" }),
            ("TinyBullets", new[] { "GiantBullets", "TinyBullets" }),
            ("GiantEnemies", new[] { "TinyEnemies", "GiantEnemies" }),
            ("ForcedRolls", new[] { "DisableRolls", "ForcedRolls" }),
            ("DisableRolls", new[] { "PlayerOnFire", "SlowRolls", "FastDodgeRolls", "ForcedRolls" }),
            ("ShowReload", new[] { "FastReload", "ShowReload" }),
            ("BlankStorm", new[] { "GiveBlank", "TakeBlank", "UseBlank", "EscapeRoom", "BlankStorm" }),
        };
        foreach (var (running, blocked) in cases)
        {
            scene.Host.RetryWindow = 5;
            // Each effect also blocks itself, so a second purchase of the same effect cannot stack
            // while the first runs.
            CCEffectInstance purchase = Start(running, 0);
            foreach (string id in blocked)
                Assert.NotEqual(EffectResult.Success, Answer(id));
            // The running effect is run out before the next case, so its flag does not block the
            // next pair.
            RunOut(purchase);
        }
        // ohko is set by hand, and cleared at the end, because Dispose does not reset it and the
        // flag would leak into later tests.
        Base.ohko = true;
        foreach (string id in new[] { "TakeArmor", "GiveArmor", "HealPlayer", "DamagePlayer", "PlayerOnFire" })
            Assert.NotEqual(EffectResult.Success, Answer(id));
        Base.ohko = false;
    }

    [Fact]
    public void EnemyPatches()
    {
        Base.giantEnemies = Base.tinyEnemies = true;
        scene.Frame();
        // With both flags set, tiny wins: the scale is 0.6, not 2.2.
        Assert.Equal(0.6f, scene.Enemy.EnemyScale.x, 3);
        HealthHaver enemy = scene.Enemy.healthHaver, player = Player.healthHaver;
        float enemyHealth = enemy.GetCurrentHealth();
        Base.invin = true;
        player.ApplyDamage(1, Vector2.zero, "test");
        enemy.ApplyDamage(1, Vector2.zero, "test");
        // invin spares only the player (still at 3), while the enemy loses its point.
        Assert.Equal(3, player.GetCurrentHealth());
        Assert.Equal(enemyHealth - 1, enemy.GetCurrentHealth());
        Base.invin = false;
        Base.invinE = true;
        player.ApplyDamage(1, Vector2.zero, "test");
        enemy.ApplyDamage(1, Vector2.zero, "test");
        Assert.Equal(2, player.GetCurrentHealth());
        // Under invinE the player takes the hit and drops to 2, but the enemy stays one point
        // down, with nothing new taken.
        Assert.Equal(enemyHealth - 1, enemy.GetCurrentHealth());
    }

    [Fact]
    public void ProjectilePatch()
    {
        Projectile shot = scene.LastShot;
        Base.veeringBullets = true;
        shot.Direction = new Vector2(5, 0);
        scene.Frame();
        // Direction (5, 0) comes back turned slightly and at length of about 1, with x between 0.6
        // and 1 and y within ±0.2.
        Assert.InRange(shot.Direction.x, 0.6f, 1.0f);
        Assert.InRange(shot.Direction.y, -0.2f, 0.2f);
        Base.veeringBullets = false;
        Base.shiftingBullets = true;
        Base.shift = 2;
        scene.Frame();
        // A shift of 2 points the shot straight down, and shifting also sets its range to 75.
        Assert.Equal(new Vector2(0, -1), shot.Direction);
        Assert.Equal(75, shot.baseData.range);
        Base.shiftingBullets = false;
        Base.fastBullets = Base.slowBullets = true;
        scene.Frame();
        // With both fast and slow set, slow wins (3). Fast alone gives 50.
        Assert.Equal(3, shot.Speed);
        Base.slowBullets = false;
        scene.Frame();
        Assert.Equal(50, shot.Speed);
    }

    [Fact]
    public void BulletPatch()
    {
        var still = new Bullet { Speed = 0, Direction = 100 };
        Bullet moving = scene.BulletScript.bullets.Last();
        scene.BulletScript.bullets.Add(still);
        Base.fastBullets = true;
        Base.veeringBullets = true;
        scene.Frame();
        Assert.Equal(20, moving.Speed);
        // A bullet at speed 0 stays still under fast bullets, but its direction still veers, from
        // 100 to somewhere between 90 and 109.
        Assert.Equal(0, still.Speed);
        Assert.InRange(still.Direction, 90, 109);
        Base.fastBullets = Base.veeringBullets = false;
        Base.slowBullets = Base.shiftingBullets = true;
        Base.shift = 0;
        scene.Frame();
        Assert.Equal(2, moving.Speed);
        Assert.Equal(90, moving.Direction);
        // Slow bullets set moving bullets to 2, and a shift of 0 points every bullet, the still
        // one too, at 90.
        Assert.Equal(90, still.Direction);
    }

    [Fact]
    public void PlayerPatches()
    {
        Base.invert = true;
        Player.ForceStopDodgeRoll();
        float x = Player.transform.position.x;
        scene.Frame();
        Assert.True(Player.transform.position.x < x);
        // Motion is inverted while the stored input stays (1, 0), so the patch flips where the
        // player moves, not what was pressed.
        Assert.Equal(new Vector2(1, 0), Player.moveInput);
        Base.invert = false;
        Base.fastRolls = Base.slowRolls = true;
        // Fast and slow together give 12, a third of the fast speed of 36, checked to 3 decimals.
        Assert.Equal(12, Player.GetDodgeRollSpeed(), 3);
        Base.slowRolls = false;
        Assert.Equal(36, Player.GetDodgeRollSpeed());
        Base.fastRolls = false;
        Base.disableRolls = true;
        int rolls = Player.rollCount;
        // A forced roll and a pressed roll button within one frame must both be undone: no new
        // roll is counted and the player is not rolling.
        Player.ForceStartDodgeRoll(new Vector2(0, 1));
        Player.rollPressed = true;
        scene.Frame();
        Assert.Equal(rolls, Player.rollCount);
        Assert.False(Player.IsDodgeRolling);
    }
}
