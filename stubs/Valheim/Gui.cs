// Stand-in for the game: camera, HUD, messages, music, menus and the other singletons the mod asks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    void Awake() { instance = this; }
}

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }
}

// Sits on the main camera and places it behind the local player each frame.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    float m_distance = 4f;
    public float m_maxDistance = 8f;
    public float m_maxDistanceBoat = 6f;

    void Awake() { instance = this; }

    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_distance = Mathf.Clamp(m_distance, 1f, Ship.GetLocalShip() != null ? m_maxDistanceBoat : m_maxDistance);
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform player = Player.m_localPlayer.transform;
        rot = Quaternion.LookRotation(player.forward);
        // The camera sits straight behind the player's facing at a fixed height, with none of the
        // mouse look or the obstacle checks of the game's camera.
        pos = player.position + Vector3.up * 1.6f - rot * Vector3.forward * m_distance;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_shipHudRoot;
    public Image m_shipWindIcon;
    public RectTransform m_shipWindIconRoot;
    public RectTransform m_shipWindIndicatorRoot;

    void Awake() { instance = this; }

    void Update() { UpdateShipHud(Player.m_localPlayer, Time.deltaTime); }

    // The ship HUD shows while the player steers; the wind icon gets the game's own colour each frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateShipHud(Player player, float dt)
    {
        bool steering = player != null && player.GetControlledShip() != null;
        m_shipHudRoot.SetActive(steering);
        if (steering) m_shipWindIcon.color = Color.white;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }

    public static MessageHud instance;
    // Everything shown, oldest first.
    public readonly List<string> m_shown = new List<string>();

    void Awake() { instance = this; }

    // The last two options are kept for the call's shape; every message is shown.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool repeat = false, bool quiet = false)
    {
        m_shown.Add(text);
        System.Console.WriteLine("[message] " + text);
    }
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    AudioSource m_musicSource;
    public float m_musicVolume = 1f;

    void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    void Update() { UpdateMusic(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMusic(float dt) { m_musicSource.volume = m_musicVolume; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    AudioMixerGroup m_ambientMixer;

    void Awake()
    {
        instance = this;
        m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    // The keys bound to the game's buttons.
    readonly Dictionary<string, string> m_keys = new Dictionary<string, string> { { "Use", "E" } };

    /// <summary>
    /// Only $KEY_ tokens for the one bound key are replaced, and any other $ token passes through
    /// unchanged, while the game translates such tokens from its language tables.
    /// </summary>
    public string Localize(string text)
    {
        foreach (KeyValuePair<string, string> kv in m_keys) text = text.Replace("$KEY_" + kv.Key, kv.Value);
        return text;
    }
}

// The windows that take the keyboard while open.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    void Awake() { instance = this; }
    public bool HasFocus() { return m_hasFocus; }
}

public class Console
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class Menu
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class Minimap
{
    public static bool m_open;
    public static bool IsOpen() { return m_open; }
}
