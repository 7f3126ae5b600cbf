// Every effect of the pack bought through the framework stand-in on the example's scene, the
// retries its checks give, the sign-in that starts the overlay, and the Harmony patches' rules.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brave.BulletScript;
using TestEffectPack;
using UnityEngine;
using WarpWorld.CrowdControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Both test classes share this collection, and the assembly turns off parallel runs, because every
/// effect reads and writes the static fields of Base; two tests running at once would see each
/// other's flags.
/// </summary>
[Collection("TestEffectPack")]
public class EffectTests : PackTest
{
    /// <summary>Buys an instant effect (or a whole timed one) and returns its answer.</summary>
    private EffectResult Buy(string id) => scene.Buy(id).Result;

    /// <summary>
    /// Used for timed effects. It runs frames until the framework marks the purchase done, then
    /// expects Success as the final answer, so an effect that fails while ending makes the test
    /// fail.
    /// </summary>
    private void Finish(CCEffectInstance purchase)
    {
        RunOut(purchase);
        Assert.Equal(EffectResult.Success, purchase.Result);
    }

    /// <summary>
    /// Reads the base value, not the modified one, so the asserts below hold only if an effect
    /// writes the base stat itself.
    /// </summary>
    private float Stat(PlayerStats.StatType type) => Player.stats.GetBaseStatValue(type);

    [Fact]
    public void PlayerOnFire()
    {
        // By default Start runs 150 frames after the effect begins, so the effect has already
        // acted on the scene by the time of the checks.
        CCEffectInstance p = Start("PlayerOnFire");
        Assert.True(Player.IsOnFire && Base.onFire);
        Finish(p);
        Assert.False(Base.onFire);
    }

    [Fact]
    public void ShiftingBullets()
    {
        CCEffectInstance p = Start("ShiftingBullets");
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Projectile>(), s => s.baseData.range == 75);
        // Only quarter-turn directions are accepted. RuleTests.BulletPatch shows that a shift of 0
        // turns a bullet to 90.
        Assert.Contains(scene.BulletScript.bullets.Last().Direction, new float[] { 90, 180, 270, 360 });
        Finish(p);
        Assert.False(Base.shiftingBullets);
        // Dispose also zeroes shift, but it runs only after this assert, so this line checks the
        // effect's own cleanup.
        Assert.Equal(0, Base.shift);
    }

    [Fact]
    public void SlowBullets()
    {
        CCEffectInstance p = Start("SlowBullets");
        // Projectiles and BulletScript bullets are checked apart because they get different slowed
        // speeds: 3 and 2.
        Assert.Equal(3, scene.LastShot.Speed);
        Assert.Equal(2, scene.BulletScript.bullets.Last().Speed);
        Finish(p);
        Assert.False(Base.slowBullets);
    }

    [Fact]
    public void SlowReload()
    {
        CCEffectInstance p = Start("ShowReload");
        // Base reload speed reads 5 while the effect runs and goes back to 1 once it ends.
        Assert.Equal(5, Stat(PlayerStats.StatType.ReloadSpeed));
        Finish(p);
        Assert.Equal(1, Stat(PlayerStats.StatType.ReloadSpeed));
    }

    [Fact]
    public void SlowRolls()
    {
        CCEffectInstance p = Start("SlowRolls");
        Assert.Equal(4, Player.rollSpeed);
        Finish(p);
        Assert.False(Base.slowRolls);
    }

    [Fact]
    public void SpawnChest()
    {
        Assert.Equal(EffectResult.Success, Buy("SpawnChest"));
        Chest chest = Assert.Single(UnityEngine.Object.FindObjectsOfType<Chest>());
        Assert.Equal(new Vector3(17, 4, 0), chest.transform.position);
    }

    [Fact]
    public void SpawnEnemy()
    {
        Assert.Equal(EffectResult.Success, Buy("SpawnEnemy"));
        // The hall already holds scene.Enemy, so one spawn gives 2, both in the room's active list
        // and among the scene's AIActor objects.
        Assert.Equal(2, scene.Hall.activeEnemies.Count);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<AIActor>().Length);
    }

    [Fact]
    public void SpawnEnemyWave()
    {
        // Start with 0 frames returns as soon as the wave is running. Finish then runs it to the
        // end before the count is read.
        Finish(Start("SpawnEnemyWave", 0));
        // A range is checked because the size of the wave is random.
        Assert.InRange(scene.Hall.activeEnemies.Count, 6, 8);
        Assert.False(Base.enemyWave);
    }

    [Fact]
    public void TakeArmor()
    {
        Assert.Equal(EffectResult.Success, Buy("TakeArmor"));
        // Armor starts at 1 (RuleTests sets it back to 1 to unblock the same effect), so one point
        // is taken.
        Assert.Equal(0, Player.healthHaver.Armor);
    }

    [Fact]
    public void TakeBlank()
    {
        Assert.Equal(EffectResult.Success, Buy("TakeBlank"));
        Assert.Equal(1, Player.Blanks);
    }

    [Fact]
    public void TakeaKey()
    {
        Assert.Equal(EffectResult.Success, Buy("TakeaKey"));
        Assert.Equal(0, Player.carriedConsumables.KeyBullets);
    }

    [Fact]
    public void TakeMoneyLarge()
    {
        Assert.Equal(EffectResult.Success, Buy("TakeMoneyLarge"));
        // Currency is checked as a range because the amount taken is random.
        Assert.InRange(Player.carriedConsumables.Currency, 1, 10);
    }

    [Fact]
    public void TakeMoneySmall()
    {
        Assert.Equal(EffectResult.Success, Buy("TakeMoneySmall"));
        Assert.InRange(Player.carriedConsumables.Currency, 17, 23);
    }

    [Fact]
    public void TinyBullets()
    {
        CCEffectInstance p = Start("TinyBullets");
        Assert.Equal(0.2f, Stat(PlayerStats.StatType.PlayerBulletScale));
        Assert.Equal(0.4f, Stat(PlayerStats.StatType.Damage));
        Finish(p);
        Assert.Equal(1, Stat(PlayerStats.StatType.PlayerBulletScale));
        Assert.Equal(1, Stat(PlayerStats.StatType.Damage));
    }

    [Fact]
    public void TinyEnemies()
    {
        CCEffectInstance p = Start("TinyEnemies");
        // Compared to 3 decimal places, since the scale is a float product.
        Assert.Equal(0.6f, scene.Enemy.transform.localScale.x, 3);
        Finish(p);
        Assert.False(Base.tinyEnemies);
    }

    [Fact]
    public void UseBlank()
    {
        Assert.Equal(EffectResult.Success, Buy("UseBlank"));
        // With blanks in hand, one is used and the count drops from 3 to 2.
        Assert.Equal(1, Player.BlanksUsed);
        Assert.Equal(2, Player.Blanks);
        // With no blanks left, the effect still succeeds, fires a blank (BlanksUsed goes to 2) and
        // leaves the count at 0.
        Player.Blanks = 0;
        Assert.Equal(EffectResult.Success, Buy("UseBlank"));
        Assert.Equal(2, Player.BlanksUsed);
        Assert.Equal(0, Player.Blanks);
    }

    [Fact]
    public void VeeringBullets()
    {
        CCEffectInstance p = Start("VeeringBullets");
        // Passes if at least one bullet has turned off the direction of 180.
        Assert.Contains(scene.BulletScript.bullets, b => b.Direction != 180);
        Finish(p);
        Assert.False(Base.veeringBullets);
    }

    [Fact]
    public void EscapeRoom()
    {
        Assert.Equal(EffectResult.Success, Buy("EscapeRoom"));
        // The player is sent back to the room entered before the hall, so the hall becomes the
        // previous room.
        Assert.Same(scene.Entrance, Player.CurrentRoom);
        Assert.Same(scene.Hall, Player.PreviousRoom);
    }

    [Fact]
    public void InvincibleEnemies()
    {
        CCEffectInstance p = Start("InvincibleEnemies");
        // The enemy's health is taken while the effect runs, so the damage below must leave it
        // unchanged.
        float enemyHealth = scene.Enemy.healthHaver.GetCurrentHealth();
        scene.Enemy.healthHaver.ApplyDamage(5, Vector2.zero, "test");
        Player.healthHaver.ApplyDamage(1, Vector2.zero, "test");
        Assert.Equal(enemyHealth, scene.Enemy.healthHaver.GetCurrentHealth());
        // Only the enemy is protected: the player still drops from 3 to 2.
        Assert.Equal(2, Player.healthHaver.GetCurrentHealth());
        Finish(p);
        scene.Enemy.healthHaver.ApplyDamage(5, Vector2.zero, "test");
        Assert.True(scene.Enemy.healthHaver.GetCurrentHealth() < enemyHealth);
    }

    [Fact]
    public void BlankStorm()
    {
        CCEffectInstance p = Start("BlankStorm");
        Assert.True(Player.BlanksUsed > 0);
        Finish(p);
        // Blanks are fired during the storm, yet the carried count is back at 2 once it ends.
        Assert.Equal(2, Player.Blanks);
        Assert.False(Base.blank);
    }

    [Fact]
    public void RerollGuns()
    {
        // Checked the moment the effect starts: the current gun has been replaced, and the Shotgun
        // it replaced is kept in Base.oldGun.
        CCEffectInstance p = Start("RerollGuns", 0);
        Assert.NotEqual("Shotgun", Player.CurrentGun.name);
        Assert.Equal("Shotgun", Base.oldGun.name);
        Finish(p);
    }

    [Fact]
    public void SignInStartsOverlay()
    {
        // CC_OVERLAY_LOG makes the overlay launch write its arguments, one per line, into this
        // file, which the test then reads.
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("CC_OVERLAY_LOG", log);
        try
        {
            // The quotes and the backslash check that the name reaches the overlay unchanged.
            const string name = "a \"quoted\" name\\";
            scene.Host.SignIn(name, "token 1");
            scene.Host.SignIn(name, "token 1");
            // The overlay is written to asynchronously, so the test polls for up to 100 × 50 ms =
            // 5 s until both sign-ins have written their 6 lines.
            for (int i = 0; i < 100 && File.ReadAllLines(log).Length < 12; i++) Thread.Sleep(50);
            string[] args = File.ReadAllLines(log);
            Assert.Equal(12, args.Length);
            Assert.Equal(scene.Host.Game.GameName, args[0], ignoreCase: true);
            // The order the test expects: game name, code, token, "181", "1", then the user name.
            Assert.Equal(new[] { args[0], args[1], "token 1", "181", "1", name }, args.Take(6));
            Assert.Matches("^[A-Z0-9]{5}$", args[1]);
            // The second sign-in with the same arguments must write the same 6 lines, the code
            // included.
            Assert.Equal(args.Take(6), args.Skip(6));
        }
        finally
        {
            // Cleared and deleted even when an assert fails, so later sign-ins do not write to a
            // file that is gone.
            Environment.SetEnvironmentVariable("CC_OVERLAY_LOG", null);
            File.Delete(log);
        }
    }

    [Fact]
    public void InvertControls()
    {
        CCEffectInstance p = Start("InvertControls", 10);
        // The roll is stopped first so that only walking moves the player during the measured
        // frame.
        Player.ForceStopDodgeRoll();
        float x = Player.transform.position.x;
        scene.Frame();
        // The scene's input pushes right, so a move to the left shows the controls are inverted.
        Assert.True(Player.transform.position.x < x);
        Finish(p);
        Player.ForceStopDodgeRoll();
        x = Player.transform.position.x;
        scene.Frame();
        // After the end, the same input moves the player right again.
        Assert.True(Player.transform.position.x > x);
    }

    [Fact]
    public void DamagePlayer()
    {
        Assert.Equal(EffectResult.Success, Buy("DamagePlayer"));
        // Health starts at 3, so one point of damage leaves 2.
        Assert.Equal(2, Player.healthHaver.GetCurrentHealth());
    }

    [Fact]
    public void DropCurrentGun()
    {
        Assert.Equal(EffectResult.Success, Buy("DropCurrentGun"));
        // scene.Guns[1] is the Shotgun the player holds. It leaves the inventory, shows up in the
        // scene as an object named Shotgun, and the Pistol becomes current.
        Assert.DoesNotContain(scene.Guns[1], Player.inventory.AllGuns);
        Assert.NotNull(GameObject.Find("Shotgun"));
        Assert.Equal("Pistol", Player.CurrentGun.name);
    }

    [Fact]
    public void GiantBullets()
    {
        CCEffectInstance p = Start("GiantBullets");
        Assert.Equal(7, Stat(PlayerStats.StatType.PlayerBulletScale));
        Assert.Equal(2, Stat(PlayerStats.StatType.Damage));
        Finish(p);
        Assert.Equal(1, Stat(PlayerStats.StatType.PlayerBulletScale));
        Assert.Equal(1, Stat(PlayerStats.StatType.Damage));
    }

    [Fact]
    public void GiantEnemies()
    {
        CCEffectInstance p = Start("GiantEnemies");
        Assert.Equal(2.2f, scene.Enemy.transform.localScale.x, 3);
        Finish(p);
        Assert.False(Base.giantEnemies);
    }

    [Fact]
    public void LowAccuracy()
    {
        CCEffectInstance p = Start("LowAccuracy");
        Assert.Equal(6, Stat(PlayerStats.StatType.Accuracy));
        Finish(p);
        Assert.Equal(1, Stat(PlayerStats.StatType.Accuracy));
    }

    [Fact]
    public void FastReload()
    {
        CCEffectInstance p = Start("FastReload");
        Assert.Equal(0.2f, Stat(PlayerStats.StatType.ReloadSpeed));
        Finish(p);
        Assert.Equal(1, Stat(PlayerStats.StatType.ReloadSpeed));
    }

    [Fact]
    public void InfiniteAmmo()
    {
        CCEffectInstance p = Start("InfiniteAmmo");
        Assert.All(Player.inventory.AllGuns, g => Assert.True(g.InfiniteAmmo));
        Finish(p);
        // After the end only the first gun keeps infinite ammo, the state the guns started in.
        Assert.Equal(new[] { true, false, false }, Player.inventory.AllGuns.Select(g => g.InfiniteAmmo));
    }

    [Fact]
    public void FastBullets()
    {
        CCEffectInstance p = Start("FastBullets");
        Assert.Equal(50, scene.LastShot.Speed);
        Assert.Equal(20, scene.BulletScript.bullets.Last().Speed);
        Finish(p);
        Assert.False(Base.fastBullets);
    }

    [Fact]
    public void FastDodgeRolls()
    {
        CCEffectInstance p = Start("FastDodgeRolls");
        Assert.Equal(36, Player.rollSpeed);
        Finish(p);
        Assert.False(Base.fastRolls);
    }

    [Fact]
    public void ForcedRolls()
    {
        CCEffectInstance p = Start("ForcedRolls", 300);
        // Positive only if the effect started rolls that the scene counts as not pressed by the
        // player.
        Assert.True(scene.UnpressedRolls > 0);
        Finish(p);
        Assert.False(Base.forcedRolls);
    }

    [Fact]
    public void DisableRolls()
    {
        CCEffectInstance p = Start("DisableRolls", 10);
        int rolls = Player.rollCount;
        // 100 frames give the scene's input many chances to start a roll; none may be counted.
        for (int i = 0; i < 100; i++) scene.Frame();
        Assert.Equal(rolls, Player.rollCount);
        Finish(p);
        Assert.False(Base.disableRolls);
    }

    [Fact]
    public void HealPlayer()
    {
        Assert.Equal(EffectResult.Success, Buy("HealPlayer"));
        // One point healed from 3 gives 4.
        Assert.Equal(4, Player.healthHaver.GetCurrentHealth());
    }

    [Fact]
    public void GiveMoneySmall()
    {
        Assert.Equal(EffectResult.Success, Buy("GiveMoneySmall"));
        Assert.InRange(Player.carriedConsumables.Currency, 37, 43);
    }

    [Fact]
    public void GiveMoneyLarge()
    {
        Assert.Equal(EffectResult.Success, Buy("GiveMoneyLarge"));
        Assert.InRange(Player.carriedConsumables.Currency, 50, 59);
    }

    [Fact]
    public void GiveKey()
    {
        Assert.Equal(EffectResult.Success, Buy("GiveKey"));
        Assert.Equal(2, Player.carriedConsumables.KeyBullets);
    }

    [Fact]
    public void GiveArmor()
    {
        Assert.Equal(EffectResult.Success, Buy("GiveArmor"));
        Assert.Equal(2, Player.healthHaver.Armor);
    }

    [Fact]
    public void GiveBlank()
    {
        Assert.Equal(EffectResult.Success, Buy("GiveBlank"));
        Assert.Equal(3, Player.Blanks);
    }
}
