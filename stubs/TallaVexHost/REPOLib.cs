// Stand-in for the modding library's valuable registry (REPOLib.Modules): a registered valuable
// joins the network prefabs under its name, so InstantiateRoomObject finds it.
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        public static void RegisterValuable(GameObject prefab) => PhotonNetwork.RegisterPrefab(prefab.name, prefab);
    }
}
