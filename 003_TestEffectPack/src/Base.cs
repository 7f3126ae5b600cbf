using System;
using HarmonyLib;

namespace TestEffectPack
{
    /// <summary>
    /// The pack's shared state: the flags and counters that the effects and the Harmony patches read
    /// and set, and the player the effects act on.
    /// </summary>
    public static class Base
    {
        public static bool onFire, shiftingBullets, slowBullets, fastBullets, veeringBullets, tinyBullets, giantBullets;
        public static bool tinyEnemies, giantEnemies, reload, slowRolls, fastRolls, disableRolls, forcedRolls, enemyWave;
        public static bool blank, invin, invinE, ohko, invert;
        public static int fireWait, shift, shiftWait, rollWait, spawnWait, oldBlank, blankTimer, rndCount;
        public static Gun oldGun;
        public static string secret = "";
        public static int version = 1;
        public static Random rand = new Random();
        private static bool patched;

        // The game has a primary player to act on.
        public static bool isReady()
        {
            return GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null;
        }

        // Null while there is none, so callers can fetch it before checking isReady().
        public static PlayerController player()
        {
            return isReady() ? GameManager.Instance.PrimaryPlayer : null;
        }

        // Applies the pack's Harmony patches, once.
        public static void patch()
        {
            if (patched) return;
            new Harmony("TestEffectPack").PatchAll(typeof(Base).Assembly);
            patched = true;
        }
    }
}
