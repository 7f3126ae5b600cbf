// Stand-in for the game's on-screen UI: health, energy and mission texts, and the lobby page that
// lists each player of the room.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class HealthUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    public TextMeshProUGUI textMaxHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerAvatar avatar = PlayerAvatar.Local;
        if (avatar == null || Text == null)
        {
            return;
        }
        PlayerHealth health = avatar.GetComponent<PlayerHealth>();
        Text.text = health.Health.ToString();
        textMaxHealth.text = "/" + health.MaxHealth;
    }
}

public class EnergyUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    public TextMeshProUGUI textEnergyMax;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerController controller = FindObjectOfType<PlayerController>();
        if (controller == null || Text == null)
        {
            return;
        }
        Text.text = Mathf.CeilToInt(controller.EnergyCurrent).ToString();
        textEnergyMax.text = "/" + Mathf.CeilToInt(controller.EnergyStart);
    }
}

public class MissionUI : MonoBehaviour
{
    public TMP_Text Text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MissionText(string message, Color colorMain, Color colorFlash, float time = 3f)
    {
        // This stub ignores colorFlash and time, so the text stays until the next call. The game
        // flashes the text and clears it after time.
        Text.text = "<b>FOCUS > </b>" + message;
        Text.color = colorMain;
    }
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI playerName;
}

public class MenuPageLobby : MonoBehaviour
{
    private List<GameObject> listObjects = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAdd(PlayerAvatar player)
    {
        var entry = new GameObject("Listed " + player.playerName);
        entry.transform.SetParent(transform, false);
        MenuPlayerListed listed = entry.AddComponent<MenuPlayerListed>();
        listed.playerAvatar = player;
        listed.playerName = entry.AddComponent<TextMeshProUGUI>();
        listObjects.Add(entry);
    }

    /// <summary>Lists each player of the room that isn't listed yet, then shows the names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (PhotonNetwork.InRoom && GameDirector.instance != null)
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList.ToList())
            {
                if (!listObjects.Any(o => o.GetComponent<MenuPlayerListed>().playerAvatar == player))
                {
                    PlayerAdd(player);
                }
            }
        }
        foreach (GameObject entry in listObjects)
        {
            MenuPlayerListed listed = entry.GetComponent<MenuPlayerListed>();
            listed.playerName.text = listed.playerAvatar.playerName;
        }
    }
}
