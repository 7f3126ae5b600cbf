/*
 * Defines Crowd Control effects. One-shot effects act on the player in OnTriggerEffect. Timed
 * effects set static flags and counters on Base in OnStart, drive them in OnUpdate, and clear or
 * restore them in OnStop. Almost every effect checks Base.isReady() and the other effects' flags,
 * and returns RetryTemporary when the game isn't ready or a conflicting effect is running. The
 * Harmony patches at the end of MLCC_TimedEffect.cs read those flags to change the game. RerollGun
 * also launches an external overlay process on authentication, passing a generated secret and a
 * stored session token as quoted arguments.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using WarpWorld.CrowdControl;
using ML_CrowdControl.Effects;
using ML_CrowdControl.Effects.Data;
using ML_CrowdControl;
using ML_CrowdControl.Classes;

using UnityEngine;

namespace TestEffectPack
{
    [MLCC_EffectData(
    ID = "EscapeRoom",
    Name = "Escape Room",
    Price = 50,
    Morality = Morality.moral,
    Description = "Teleport the player to the previous room")]
    class EscapeRoom : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // RetryTemporary here and in the catch below asks for another attempt instead of
            // reporting success. Base.blank is set by BlankStorm, so escaping waits until a blank
            // storm ends.
            if (!Base.isReady() || Base.blank) return EffectResult.RetryTemporary;
            // The END_TIMES level override is excluded here, as it is in RerollGun and
            // DropCurrentGun.
            if (GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                // A null player or any exception thrown inside the game's EscapeRoom lands in the
                // catch and becomes a retry.
                player.EscapeRoom(PlayerController.EscapeSealedRoomStyle.TELEPORTER, true, null);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }

    //enemy invin
    /*enemy harmony patch*/
    [MLCC_TimedEffectData(
    ID = "InvincibleEnemies",
    Name = "Invincible Enemies",
    Duration = 30,
    Price = 50,
    Morality = Morality.lewd,
    Description = "Enemies take no damage!")]
    class InvincibleEnemies : MLCC_TimedEffect
    {
        /// <summary>
        /// Only sets Base.invinE; InvinPatch then skips ApplyDamage for every HealthHaver except
        /// the primary player's. A start while the flag is already set is refused, so two instances
        /// never overlap.
        /// </summary>
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            if (!Base.isReady() || Base.invinE) return EffectResult.RetryTemporary;

            Base.invinE = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.invinE = false;
            return true;
        }

        public override bool ShouldRun()
        {
            if (!Base.isReady()) return false;

            return true;
        }
    }

    //Player blank storm (blank a lot)
    [MLCC_TimedEffectData(
    ID = "BlankStorm",
    Name = "Blank Storm",
    Duration = 8,
    Price = 50,
    Morality = Morality.moral,
    Description = "Sets off a rapid series of blanks",
    Categories = new string[1] { "Blanks" })]
    class BlankStorm : MLCC_TimedEffect
    {
        // The current blank count is saved in Base.oldBlank before OnUpdate starts overwriting
        // Blanks with 10, so OnStop can put the player's own count back.
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            if (!Base.isReady() || Base.blank) return EffectResult.RetryTemporary;

            PlayerController player = Base.player();
            Base.oldBlank = player.Blanks;
            Base.blank = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();
            player.Blanks = Base.oldBlank;
            Base.blank = false;

            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();

            // At 35 a blank fires and the counter restarts at a random 0..25 (Next's upper bound
            // is exclusive), then the increment below runs. For example, r = 10 leaves 11, so the
            // next blank fires 25 updates later. Gaps range from 10 updates (r = 25) to 35 updates
            // (r = 0).
            if (Base.blankTimer == 35)
            {
                // Topping Blanks up to 10 guarantees ForceConsumableBlank has a blank to spend;
                // the real count comes back in OnStop.
                player.Blanks = 10;
                player.ForceConsumableBlank();
                Base.blankTimer = Base.rand.Next(0, 26);
            }
            Base.blankTimer++;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    [MLCC_TimedEffectData(
    ID = "RerollGuns",
    Name = "Reroll Guns",
    Duration = 5,
    Price = 50,
    Description = "Randomize guns every half a second like a roulette",
    Categories = new string[1] { "Gun" })]
    class RerollGun : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            PlayerController player = Base.player();
            if (!Base.isReady() || player.CurrentGun == null) return EffectResult.RetryTemporary;
            if (GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES) return EffectResult.RetryTemporary;

            // Stores the held gun in Base.oldGun and swaps to a random gun at once; OnUpdate keeps
            // rerolling on a shared counter.
            Base.oldGun = player.CurrentGun;
            player.ChangeToRandomGun();

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();

            // When Base.rndCount reaches 18 the gun is rerolled. The counter is reset to 0 and
            // then incremented to 1, so each later reroll comes 18 updates after the previous one.
            if (Base.rndCount == 18)
            {
                player.ChangeToRandomGun();
                Base.rndCount = 0;
            }
            Base.rndCount++;
        }

        public override bool ShouldRun()
        {
            // Unlike the other timed effects, this one doesn't check Base.isReady().
            return true;
        }

        public override void OnLoad()
        {
            Base.patch();
        }

        // Reads a stored session token, makes sure a five-character secret exists, then launches
        // cc-overlay.exe. Its arguments are the game name, the secret, the token, the literal 181,
        // Base.version and the streamer's name, each variable one wrapped by QuoteArgument.
        public override void OnAuthenticated()
        {
            // PlayerPrefs.GetString returns the given default, string.Empty, when the key is
            // absent.
            string sessionId = PlayerPrefs.GetString($"CCToken{181}{false}", string.Empty);

            // The secret is generated only while Base.secret is still empty, so later calls reuse
            // it.
            if (Base.secret == "")
            {
                const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                char[] secretChars = new char[5];
                byte[] buffer = new byte[1];
                using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
                {
                    int i = 0;
                    while (i < secretChars.Length)
                    {
                        random.GetBytes(buffer);
                        // This is rejection sampling. 252 is 7 × 36, so keeping only bytes 0..251
                        // lets byte % 36 hit each of the 36 characters from exactly seven byte
                        // values. Bytes 252..255 are redrawn without advancing i; otherwise A..D
                        // would each get an eighth byte value.
                        if (buffer[0] >= 252) continue;
                        secretChars[i++] = chars[buffer[0] % chars.Length];
                    }
                }
                Base.secret = new string(secretChars);
            }

            MelonLoader.MelonLogger.Msg("Starting Process");
            System.Diagnostics.Process cmd = new System.Diagnostics.Process();
            // Passing each variable value through QuoteArgument keeps spaces, quotes or
            // backslashes in the token or streamer name inside a single argument when the command
            // line is split.
            cmd.StartInfo.Arguments = $"\"Enter the Gungeon\" {QuoteArgument(Base.secret)} {QuoteArgument(sessionId)} \"181\" {QuoteArgument(Convert.ToString(Base.version))} {QuoteArgument(CrowdControl.instance.Streamer.name)}";
            cmd.StartInfo.FileName = "cc-overlay.exe";
            // The process is started and not waited on; nothing here reads its exit or output.
            cmd.Start();
        }

        // Wraps a value in double quotes, escaping backslashes and quotes by the Windows
        // command-line splitting rules, and treats null as empty. Backslashes matter only before a
        // quote or at the end, so they are counted and emitted once the next character is known.
        private static string QuoteArgument(string value)
        {
            if (value == null) value = string.Empty;

            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, each pending backslash is doubled and one more escapes the
                    // quote itself: a\"b becomes "a\\\"b".
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are literal and are copied unchanged.
                    quoted.Append('\\', backslashes);
                    quoted.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the last one doesn't escape the closing quote:
            // C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

    }

    //swap
    [MLCC_TimedEffectData(
    ID = "InvertControls",
    Name = "Invert Controls",
    Duration = 30,
    Price = 50,
    Morality = Morality.lewd,
    Description = "Invert the players controls! This way goes that way and that way goes this way.")]
    class InvertControls : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Sets Base.invert, which InvertControlsPatch reads to negate the raw input; a start
            // while it is already set is refused.
            if (!Base.isReady() || Base.invert) return EffectResult.RetryTemporary;

            Base.invert = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.invert = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    //Damage Player (no death)
    [MLCC_EffectData(
    ID = "DamagePlayer",
    Name = "Damage Player",
    Price = 50,
    Morality = Morality.lewd,
    Description = "Damange the player for a full heart!",
    Categories = new string[1] { "Player" })]
    class Damage : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Refused while Base.ohko or Base.invin is set. With Base.invin set, InvinPatch would
            // skip the ApplyDamage call below and the hit would do nothing.
            if (!Base.isReady() || Base.ohko || Base.invin) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();

                float hp = player.healthHaver.GetCurrentHealth();
                // Health at or below 1 is refused so this effect can't kill: 1.5 drops to 0.5,
                // while exactly 1 is retried.
                if (hp <= 1) return EffectResult.RetryTemporary;

                // This goes through HealthHaver.ApplyDamage, so InvinPatch's prefix also runs on
                // this call.
                player.healthHaver.ApplyDamage(1, new Vector2(0, 0), "Crowd Control", CoreDamageTypes.None, DamageCategory.Unstoppable, true, null, true);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    //drop a gun
    [MLCC_EffectData(
    ID = "DropCurrentGun",
    Name = "Drop Current Gun",
    Price = 50,
    Morality = Morality.lewd,
    Description = "Drop currently held gun on the floor",
    Categories = new string[1] { "Gun" })]
    class DropCurrentGun : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.RetryTemporary;
            if (GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                // Refused when the game says the gun can't be dropped or it is the only gun, so
                // the inventory never empties. A null CurrentGun throws here and the catch turns
                // it into a retry.
                if (!player.CurrentGun.CanActuallyBeDropped(player) || player.inventory.AllGuns.Count == 1) return EffectResult.RetryTemporary;
                player.ForceDropGun(player.CurrentGun);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
}
