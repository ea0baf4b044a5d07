// The example host: plays the game's and BepInEx's part for PortalSelector. It sets up the
// stand-in game, loads the plugin folder through the BepInEx stand-in's Chainloader (once per
// process, as in the game), starts the game and runs one frame after each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One world per instance: each Host builds a fresh scene, while the plugins loaded by the first
/// Host in the process stay for every later one.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Static, so a second Host does not call Chainloader.Start again; each call would add another
    /// component for every plugin found.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Portals in the order the portal command made them; command number n is index n - 1, so
    /// numbers start at 1 and stay fixed for this host.
    /// </summary>
    private readonly List<ZDO> _portals = new List<ZDO>();

    /// <summary>A fresh world; with client, this game joined a server that lacks the mod.</summary>
    public Host(bool client = false)
    {
        if (!_loaded)
        {
            _loaded = true;
            // The plugin folder is looked up beside the running program, not in the current
            // directory.
            Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        }
        StandInLoop.NewScene();
        Localization.instance.SetLanguage("English");
        // Set before ZNet is added below; client = true makes it false.
        ZNet.m_startAsServer = !client;
        var main = new GameObject("_GameMain");
        foreach (Type t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(Minimap), typeof(Menu),
            typeof(InventoryGui), typeof(TextInput), typeof(GameCamera), typeof(Game) })
            main.AddComponent(t);
        // One frame runs before the first command, matching the frame Run runs after each command.
        StandInLoop.Frame();
    }

    public static Player Player => Player.m_localPlayer;

    public TeleportWorld Portal(int n)
    {
        // Numbers outside 1..count throw ArgumentException, which Run prints as its message, e.g.
        // 'no portal 3' when two portals exist.
        if (n < 1 || n > _portals.Count) throw new ArgumentException($"no portal {n}");
        return ZNetScene.instance.FindInstance(_portals[n - 1]).GetComponent<TeleportWorld>();
    }

    /// <summary>Runs one command, then one frame.</summary>
    public void Run(string line)
    {
        // Words are split on spaces only, empty ones dropped; rest keeps the text after the first
        // word with its inner spacing for type, click and answer, so 'type  ab c' gives rest 'ab
        // c'.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines whose first word starts with # do nothing and run no frame.
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        string rest = line.Trim().Substring(w[0].Length).Trim();
        try
        {
            if (!Do(w, rest))
            {
                Console.WriteLine($"unknown command '{w[0]}'");
                return;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
        {
            // A missing argument surfaces as IndexOutOfRangeException and a malformed number as
            // FormatException, both given one message; ArgumentExceptions, such as an unknown key
            // name from Enum.Parse, print their own text. Either way no frame runs.
            Console.WriteLine(ex is ArgumentException ? ex.Message : $"bad or missing number in '{line.Trim()}'");
            return;
        }
        StandInLoop.Frame();
    }

    /// <summary>
    /// Invariant culture, so '1.5' reads the same under any locale and '1,5' is rejected.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector2 At(string[] w, int i) => new Vector2(F(w[i]), F(w[i + 1]));
    /// <summary>
    /// Command coordinates x z go to world x and z on the ground plane: 'walk 3 -4' gives (3, 0,
    /// -4).
    /// </summary>
    private static Vector3 Ground(string[] w, int i) => new Vector3(F(w[i]), 0f, F(w[i + 1]));

    private bool Do(string[] w, string rest)
    {
        switch (w[0])
        {
            case "portal":
                // Checked first so an unknown prefab name creates no ZDO and takes no portal
                // number.
                if (ZNetScene.instance.GetPrefab(w[1]) == null) throw new ArgumentException($"no prefab '{w[1]}'");
                ZDO zdo = ZDOMan.instance.CreateNewZDO(Ground(w, 2), w[1]);
                zdo.SetRotation(Quaternion.identity); // facing north
                // The tag is the words after x and z joined by single spaces; with none it is
                // empty.
                zdo.Set(ZDOVars.s_tag, string.Join(" ", w.Skip(4)));
                _portals.Add(zdo);
                Console.WriteLine($"portal {_portals.Count}: {w[1]} at ({w[2]}, {w[3]}) tag '{zdo.GetString(ZDOVars.s_tag)}'");
                break;
            case "goto":
                Transform portal = Portal(int.Parse(w[1])).transform;
                // Two units out along the portal's forward, then turned 180 degrees to face it: a
                // portal at (10, 0, 5) with identity rotation puts the player at (10, 0, 7) with
                // yaw 180.
                Player.transform.position = portal.position + portal.forward * 2f;
                Player.transform.rotation = Quaternion.Euler(0f, portal.rotation.eulerAngles.y + 180f, 0f);
                // The player now counts as looking at the portal, so Show reports its hover text.
                Player.m_hovering = portal.gameObject;
                break;
            case "walk":
                Player.transform.position = Ground(w, 1);
                Player.m_hovering = null;
                break;
            case "key":
                // Key names match KeyCode ignoring case; 'alt' and 'hold' may follow in any order.
                StandInLoop.PressKey(Enum.Parse<KeyCode>(w[1], true), '\0', w.Contains("alt"), w.Contains("hold"));
                break;
            case "type":
                // Each character becomes one key press carrying that character: letters map to
                // A..Z by their lowercase form, digits to Alpha0..Alpha9, anything else to
                // KeyCode.None, so 'C' presses KeyCode.C with character 'C'.
                foreach (char c in rest)
                    StandInLoop.PressKey(char.IsLetter(c) ? KeyCode.A + (char.ToLowerInvariant(c) - 'a') : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0') : KeyCode.None, c);
                break;
            case "click":
                // Takes the first recorded control, textures excluded, whose text without
                // rich-text tags equals rest exactly, and clicks the centre of its rect.
                DrawnControl control = StandInLoop.Drawn.FirstOrDefault(r => r.Kind != "Texture" && Plain(r.Text) == rest)
                    ?? throw new ArgumentException($"nothing on screen reads '{rest}'");
                StandInLoop.Click(control.Rect.center);
                break;
            case "clickat":
                StandInLoop.Click(At(w, 1));
                break;
            case "drag":
                StandInLoop.Drag(At(w, 1), At(w, 3));
                break;
            case "wheel":
                StandInLoop.Wheel(At(w, 1), int.Parse(w[3]));
                break;
            case "answer":
                if (!TextInput.IsVisible()) throw new ArgumentException("no dialog is open");
                TextInput.instance.OnEnter(rest);
                break;
            case "enter":
                TeleportWorld into = Portal(int.Parse(w[1]));
                // The player is placed on the portal before Teleport is called, and the printed
                // position and yaw show where it ended up.
                Player.transform.position = into.transform.position;
                into.Teleport(Player);
                Console.WriteLine($"player at {Player.transform.position} facing {Player.transform.rotation.eulerAngles.y:0}°");
                break;
            case "wait":
                // Runs round(seconds / FrameSeconds) - 1 frames because Run adds one more
                // afterwards: a total of 5 gives 4 here plus Run's, and a total of 0 or 1 gives
                // only Run's frame.
                for (int i = 1; i < Math.Round(F(w[1]) / StandInLoop.FrameSeconds); i++) StandInLoop.Frame();
                break;
            case "show":
                StandInLoop.Frame(); // what the player sees next: OnGUI's changes take hold the frame after
                Show();
                break;
            case "ward":
                var ward = new GameObject("guard_stone");
                ward.transform.position = Ground(w, 1);
                // Arguments are x z radius: a guard_stone object with a PrivateArea of that radius
                // at ground level.
                ward.AddComponent<PrivateArea>().m_radius = F(w[3]);
                break;
            case "carry":
                Player.Pickup(w[1]);
                break;
            case "globalkey":
                ZoneSystem.instance.SetGlobalKey(w[1]);
                break;
            case "language":
                Localization.instance.SetLanguage(w[1]);
                break;
            case "explore":
                Minimap.instance.Explore(Ground(w, 1), F(w[3]));
                break;
            case "die":
                Player.SetHealth(0f);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>Text as the player reads it: rich-text tags left out.</summary>
    public static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

    private static string Yes(bool b) => b ? "yes" : "no";

    /// <summary>
    /// Whole numbers, invariant culture: a Rect at (10.4, 20) sized 100 by 30.6 prints (10,20
    /// 100x31).
    /// </summary>
    private static string Box(Rect r) => FormattableString.Invariant($"({r.x:0},{r.y:0} {r.width:0}x{r.height:0})");

    private static void Show()
    {
        GameObject hovered = Player.m_hovering;
        // Tags are dropped and newlines become ' | ' so the hover text fits one output line.
        Console.WriteLine("hover: " + (hovered == null ? "nothing" : Plain(hovered.GetComponent<Hoverable>().GetHoverText()).Replace("\n", " | ")));
        TeleportWorld portal = hovered == null ? null : hovered.GetComponent<TeleportWorld>();
        // Printed only when the hovered object is a portal: on when its m_target_found object is
        // active.
        if (portal != null) Console.WriteLine("portal effect: " + (portal.m_target_found.activeSelf ? "on" : "off"));
        Console.WriteLine($"open: menu {Yes(Menu.IsVisible())}, inventory {Yes(InventoryGui.IsVisible())}, map {Yes(Minimap.IsOpen())}, " +
            $"dialog {(TextInput.IsVisible() ? $"'{Localization.instance.Localize(TextInput.instance.m_topic)}' ({TextInput.instance.m_charLimit})" : "no")}");
        Console.WriteLine($"cursor: {(Cursor.lockState == CursorLockMode.None ? "free" : "locked")}, {(Cursor.visible ? "visible" : "hidden")}");
        Console.WriteLine($"player: {Player.transform.position}{(Player.IsDead() ? " (dead)" : "")}");
        // Only images whose object is active in the hierarchy are listed.
        foreach (RawImage image in Resources.FindObjectsOfTypeAll<RawImage>().Where(i => i.gameObject.activeInHierarchy))
        {
            var rt = (RectTransform)image.transform;
            // Treats anchoredPosition as the bottom-left corner measured up from the screen bottom
            // and flips it to top-down y like the control rects: with Screen.height 1080, anchored
            // y 100 and height 200, y is 780.
            var screen = new Rect(rt.anchoredPosition.x, Screen.height - rt.anchoredPosition.y - rt.sizeDelta.y, rt.sizeDelta.x, rt.sizeDelta.y);
            Console.WriteLine($"RawImage {image.gameObject.name} {image.texture.name} {Box(screen)} uv {image.uvRect} " +
                FormattableString.Invariant($"zoom {image.material.GetFloat("_zoom"):0.###} centre {image.material.GetVector("_mapCenter")}"));
        }
        // Holds the last printed control, so a run of shadow copies is compared with the line
        // already printed; skipped empty boxes leave it unchanged.
        DrawnControl last = null;
        foreach (DrawnControl r in StandInLoop.Drawn)
        {
            // Shadow and outline passes repeat a text a pixel or two away: one line is enough.
            bool again = last != null && last.Kind == r.Kind && last.Text == r.Text
                && Math.Abs(last.Rect.x - r.Rect.x) <= 2f && Math.Abs(last.Rect.y - r.Rect.y) <= 2f;
            if (again || (r.Kind == "Box" && r.Text.Length == 0)) continue;
            last = r;
            // Controls drawn while GUI.enabled was false end in ' disabled'.
            Console.WriteLine($"{r.Kind} \"{Plain(r.Text).Replace("\n", " | ")}\" {Box(r.Rect)}{(r.Enabled ? "" : " disabled")}");
        }
    }
}
