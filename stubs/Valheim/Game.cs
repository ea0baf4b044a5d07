// Stand-in for Valheim's game code (assembly_valheim), not the real game: just enough for
// PortalSelector to run here. Methods that the mod patches are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>Starts the world: spawns the local player. Every frame it pairs two unpaired
/// portals that share a tag and unpairs portals whose tags no longer match.</summary>
public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var player = new GameObject("Player");
        player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
    }

    private void Update()
    {
        const ZDOExtraData.ConnectionType portal = ZDOExtraData.ConnectionType.Portal;
        var portals = ZDOMan.instance.Objects
            .Where(z => ZNetScene.instance.GetPrefab(z.Prefab)?.GetComponent<TeleportWorld>() != null).ToList();
        foreach (ZDO zdo in portals)
        {
            ZDO other = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(portal));
            if (other != null && other.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag))
                zdo.SetConnection(portal, ZDOID.None);
        }
        foreach (ZDO zdo in portals)
        {
            string tag = zdo.GetString(ZDOVars.s_tag);
            if (tag.Length == 0 || zdo.GetConnectionZDOID(portal) != ZDOID.None) continue;
            ZDO mate = portals.FirstOrDefault(o => o != zdo && o.GetConnectionZDOID(portal) == ZDOID.None && o.GetString(ZDOVars.s_tag) == tag);
            if (mate == null) continue;
            zdo.SetConnection(portal, mate.m_uid);
            mate.SetConnection(portal, zdo.m_uid);
        }
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    /// <summary>The swirl shown while the portal has a target.</summary>
    public GameObject m_target_found;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        m_target_found = new GameObject("_target_found");
        m_target_found.transform.SetParent(transform, false);
    }

    private void Update()
    {
        if (m_nview.IsValid()) m_target_found.SetActive(TargetFound());
    }

    private ZDO Target() => ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize($"$piece_portal $piece_portal_tag:\"{GetText()}\"  [{state}]\n" +
            "[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null) return;
        if (!player.IsTeleportable(m_allowAllItems) && !ZoneSystem.instance.GetGlobalKey("TeleportAll"))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => Target() != null;

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);

    public void SetText(string text)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }
}

public class Character : MonoBehaviour
{
    private float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
    public void SetHealth(float health) => m_health = health;

    /// <summary>Shows a line on the HUD (printed here), localized.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => Console.WriteLine("[HUD] " + Localization.instance.Localize(msg));
}

public class Humanoid : Character
{
    private static readonly HashSet<string> NotTeleportable = new HashSet<string>
        { "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "IronScrap", "Iron", "SilverOre", "Silver", "BlackMetalScrap", "BlackMetal", "DragonEgg" };

    private readonly List<string> m_inventory = new List<string>();

    public void Pickup(string item) => m_inventory.Add(item);

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || !m_inventory.Any(NotTeleportable.Contains);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>What the player looks at.</summary>
    public GameObject m_hovering;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The Use key interacts with the hovered object: pressed, with Alt, or held.
    private void Update()
    {
        if (this != m_localPlayer || IsDead() || !TakeInput() || m_hovering == null) return;
        Interactable target = m_hovering.GetComponent<Interactable>();
        bool alt = Input.GetKey(KeyCode.LeftAlt);
        if (Input.GetKeyDown(KeyCode.E)) target?.Interact(this, false, alt);
        else if (Input.GetKey(KeyCode.E)) target?.Interact(this, true, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !GameCamera.UiOpen();

    /// <summary>
    /// Moves the player at once and always returns true in this stub; in Valheim a distant teleport
    /// is only queued here and carried out over later frames, and it fails while one is already
    /// under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !GameCamera.UiOpen();
}

/// <summary>A ward; every ward here belongs to another player.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;

    /// <summary>
    /// This stub denies access wherever any ward's radius reaches the point, whoever placed the
    /// ward and whether it is on; Valheim still lets in the ward's creator and its permitted
    /// players, and only enabled wards block.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f)
        => !Resources.FindObjectsOfTypeAll<PrivateArea>().Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class ZoneSystem : MonoBehaviour
{
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class Localization
{
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["piece_portal"] = "Portal",
        ["piece_portal_tag"] = "Tag",
        ["piece_portal_connected"] = "Connected",
        ["piece_portal_unconnected"] = "Not connected",
        ["piece_portal_settag"] = "Set tag",
        ["piece_noaccess"] = "You don't have access",
        ["msg_noteleport"] = "You can't teleport with some of the items you carry",
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Alt"
    };

    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", m => English.TryGetValue(m.Groups[1].Value, out string s) ? s : m.Value);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>The game's text dialog: RequestText opens it, OnEnter answers it.</summary>
public class TextInput : MonoBehaviour
{
    public string m_topic;
    public int m_charLimit;
    private TextReceiver m_queuedSign;

    public static TextInput instance { get; private set; }

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

/// <summary>The map: its texture, the large map (a RawImage with the map material), the
/// player marker and the explored bits. M opens and closes the large map.</summary>
public class Minimap : MonoBehaviour
{
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public Texture2D m_mapTexture;
    public RawImage m_mapImageLarge;
    public RectTransform m_largeMarker;
    public bool[] m_explored;
    public bool[] m_exploredOthers;

    public static Minimap instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize) { name = "_mapTexture" };
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];

        var large = new GameObject("map_large", typeof(RectTransform));
        large.transform.SetParent(transform, false);
        large.SetActive(false);
        m_mapImageLarge = large.AddComponent<RawImage>();
        m_mapImageLarge.texture = m_mapTexture;
        m_mapImageLarge.material = new Material("MinimapLarge");
        m_mapImageLarge.material.SetFloat("_zoom", 1f);
        m_mapImageLarge.material.SetFloat("_pixelSize", 200f);
        m_mapImageLarge.material.SetVector("_mapCenter", Vector3.zero);

        var marker = new GameObject("player_marker", typeof(RectTransform));
        marker.transform.SetParent(transform, false);
        m_largeMarker = (RectTransform)marker.transform;
        marker.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(32, 32) { name = "player marker" }, new Rect(0f, 0f, 32f, 32f), Vector2.zero);
    }

    public static bool IsOpen() => instance != null && instance.m_mapImageLarge.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) m_mapImageLarge.gameObject.SetActive(!IsOpen());
    }

    /// <summary>Marks the map explored within radius metres of p.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int size = m_textureSize, r = (int)Math.Ceiling(radius / m_pixelSize);
        int cx = (int)(p.x / m_pixelSize + size / 2f), cy = (int)(p.z / m_pixelSize + size / 2f);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(size - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(size - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * size + x] = true;
    }
}

/// <summary>The game menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    private bool m_open;

    public static Menu instance { get; private set; }

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_open = !m_open;
    }
}

/// <summary>The inventory: Tab opens and closes it.</summary>
public class InventoryGui : MonoBehaviour
{
    private bool m_open;

    public static InventoryGui instance { get; private set; }

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) m_open = !m_open;
    }
}

/// <summary>Captures the mouse (locked, hidden) unless a menu, the inventory, the large map or
/// a text dialog is open.</summary>
public class GameCamera : MonoBehaviour
{
    internal static bool UiOpen() => Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible();

    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = UiOpen();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
