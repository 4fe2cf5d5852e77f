// Stand-in for the game's text windows that take the keyboard (what 003 and 005 ask): Terminal
// (the base of Chat and Console, with its window), Chat, Console and TextInput.
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public GameObject m_chatWindow;

    /// <summary>The window is open, so keys go to its input field.</summary>
    protected bool WindowOpen() => m_chatWindow != null && m_chatWindow.activeInHierarchy;
}

public partial class Chat : Terminal
{
    public static Chat instance { get; private set; }

    public void Awake() => instance = this;

    public bool HasFocus() => WindowOpen();
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.WindowOpen();
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    public GameObject m_panel;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
}
