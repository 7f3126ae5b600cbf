/*
 * Declares the effect pack's game header; its attribute supplies the game key and display name.
 */
using WarpWorld.CrowdControl;
using ML_CrowdControl;

using UnityEngine;
using Brave.BulletScript;
using Dungeonator;

namespace TestEffectPack {
    [MLCC_GameHeaderData(GameKey = "EnterTheGungeon", GameName = "Enter The Gungeon")]
    public class Header : MLCC_GameHeader {

    }
}
