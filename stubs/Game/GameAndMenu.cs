// Stand-in for the game's Game, PlayerProfile and Menu (what 005 calls): the local profile's
// player ID, pause, logout and the main menu's visibility.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    private static Game m_instance;
    public static Game instance => m_instance;

    private static bool m_pause;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => m_instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public static void Pause() => m_pause = true;
    public static void Unpause() => m_pause = false;
    public static bool IsPaused() => m_pause;

    // Leaves the world: the local player goes.
    public void Logout()
    {
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
    }
}

public partial class PlayerProfile
{
    private readonly long m_playerID = System.DateTime.UtcNow.Ticks & 0x7FFFFFFFFFFFL;

    public long GetPlayerID() => m_playerID;
}

public partial class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public static Menu instance => m_instance;

    public Transform m_root;

    private void Awake() => m_instance = this;

    public static bool IsVisible() => m_instance != null && m_instance.m_root != null && m_instance.m_root.gameObject.activeInHierarchy;
}

public partial class Minimap : MonoBehaviour
{
    private static Minimap m_instance;
    public static Minimap instance => m_instance;

    // The pin name box of the large map: shown while the player names a pin.
    public GameObject m_nameInput;

    private void Awake() => m_instance = this;

    public static bool InTextInput() => m_instance != null && m_instance.m_nameInput != null && m_instance.m_nameInput.activeInHierarchy;
}
