/*
 * A game plugin that binds its settings at startup, creates a persistent host object carrying the
 * portal selector UI component, and applies the Harmony patches in its assembly. MinimapData reads
 * private fields of the game's Minimap by reflection, caching the texture size and pixel size that
 * its world/UV conversions use, and can build a downsampled fog texture from the explored bits.
 * GameMapView clones the game's large-map image and a copy of its material into its own overlay
 * canvas, and Place then positions that clone and feeds its shader the visible region. Because
 * Show takes its source from MinimapData.LargeMapImage, MinimapData.Refresh has to run first or
 * Show returns false. Lang picks English or Korean text from a table, rechecking the language
 * choice at most every three seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalSelector
{
    /// <summary>
    /// Plugin metadata comes from the constants below; BepInEx calls Awake once when it loads the
    /// plugin.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "brileza.valheim.portalselector";
        public const string ModName = "PortalSelector";
        public const string ModVersion = "1.0.1";

        /// <summary>
        /// Static so the other classes here can log through Plugin.Log; it stays null until Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> PortalPrefabs;
        internal static ConfigEntry<bool> RespectTeleportRestrictions;
        internal static ConfigEntry<ReturnToMainMode> ReturnToMain;
        internal static ConfigEntry<bool> HideUnexploredMap;
        internal static ConfigEntry<bool> ShowMapLabels;
        internal static ConfigEntry<bool> UseGameFont;
        internal static ConfigEntry<UiLanguage> Language;
        internal static ConfigEntry<bool> UseGameMap;

        private Harmony _harmony;

        /// <summary>
        /// Log and every config entry are assigned before the UI host is created and the patches
        /// applied, so code reached from either finds non-null static entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            PortalPrefabs = Config.Bind("General", "PortalPrefabs",
                "portal_wood,portal_stone,portal",
                "Portal prefab names included in the list (comma separated). Add portals from other mods here. The server's value is used.");
            ReturnToMain = Config.Bind("General", "ReturnToMain", ReturnToMainMode.Always,
                "Where tagged portals lead. Always = every tagged portal goes to the main portal, " +
                "UnpairedOnly = only tagged portals without a vanilla pair, Off = vanilla behaviour. Each player's own setting is used.");
            RespectTeleportRestrictions = Config.Bind("General", "RespectTeleportRestrictions", true,
                "Block teleporting with non-teleportable items (ores etc.) like vanilla.");
            HideUnexploredMap = Config.Bind("Map", "HideUnexploredMap", true,
                "When the fallback map is used, cover unexplored areas with fog (the game map already has its own fog).");
            ShowMapLabels = Config.Bind("Map", "ShowMapLabels", true,
                "Show portal tag names on the map.");
            UseGameMap = Config.Bind("Map", "UseGameMap", true,
                "Show the game's own large map (M key map) in the window. Set to false if the map is missing or misaligned.");
            Language = Config.Bind("UI", "Language", UiLanguage.Auto,
                "UI language. Auto = Korean when the game language is Korean, otherwise English.");
            UseGameFont = Config.Bind("UI", "UseGameFont", true,
                "Use Valheim fonts (Averia Serif, Norse) in the window. Set to false if text looks broken.");

            // DontDestroyOnLoad keeps the UI host and its component alive across scene loads.
            var host = new GameObject("PortalSelector_UI");
            DontDestroyOnLoad(host);
            host.AddComponent<PortalSelectorUI>();

            _harmony = new Harmony(ModGuid);
            // PatchAll applies every Harmony patch class found in this assembly.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(ModName + " " + ModVersion + " loaded");
        }
    }

    /// <summary>Where tagged portals lead (see the ReturnToMain setting).</summary>
    public enum ReturnToMainMode
    {
        Off,
        UnpairedOnly,
        Always
    }

    /// <summary>
    /// Resolved by Lang.ResolveKorean; Auto defers to the game's selected language.
    /// </summary>
    public enum UiLanguage
    {
        Auto,
        English,
        Korean
    }

    // Shows the map the game itself uses for the large map (the M key map).
    // The clone keeps the game's fog-of-war material and renders at the given screen position.
    internal static class GameMapView
    {
        /// <summary>
        /// Show sets these fields together and Hide clears them together, so Active only needs to
        /// check two of them.
        /// </summary>
        private static GameObject _root;
        private static Component _image;
        /// <summary>
        /// The image type is known only at runtime (it is the source's type), so uvRect is written
        /// through reflection.
        /// </summary>
        private static System.Reflection.PropertyInfo _uvRect;
        private static RectTransform _rect;
        private static Material _material;

        public static bool Active => _root != null && _image != null;

        /// <summary>
        /// Always tears down any earlier clone first. It returns false when there is no source
        /// image, when the texture or material is missing, or when cloning fails, and the caller
        /// can then fall back. On success the root is left inactive, so the clone appears only on
        /// the first Place call.
        /// </summary>
        public static bool Show()
        {
            Hide();
            Component source = MinimapData.LargeMapImage;
            if (source == null)
            {
                return false;
            }
            // Traverse reads the properties by name, so this code never references the game's UI
            // image type directly.
            Texture texture = Traverse.Create(source).Property("texture").GetValue() as Texture;
            Material material = Traverse.Create(source).Property("material").GetValue() as Material;
            if (texture == null || material == null)
            {
                return false;
            }
            try
            {
                _root = new GameObject("PortalSelector_GameMap");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 1000 draws this canvas above overlay canvases that have lower sort
                // orders.
                canvas.sortingOrder = 1000;
                GameObject rectObject = new GameObject("Map", typeof(RectTransform));
                rectObject.transform.SetParent(_root.transform, false);
                _rect = rectObject.transform as RectTransform;
                // With anchors and pivot at the bottom-left corner, anchoredPosition becomes a
                // pixel offset from the screen's bottom-left, which is what Place computes.
                _rect.anchorMin = Vector2.zero;
                _rect.anchorMax = Vector2.zero;
                _rect.pivot = Vector2.zero;
                // Works on a copy of the material, so setting _zoom, _pixelSize and _mapCenter
                // here leaves the game's own large map unchanged; Hide destroys this copy.
                _material = new Material(material);
                Type imageType = source.GetType();
                _image = rectObject.AddComponent(imageType);
                Traverse image = Traverse.Create(_image);
                image.Property("texture").SetValue(texture);
                image.Property("material").SetValue(_material);
                // Turning off raycastTarget stops the clone from catching pointer events meant for
                // the window underneath.
                image.Property("raycastTarget").SetValue(false);
                _uvRect = AccessTools.Property(imageType, "uvRect");
                if (_uvRect == null)
                {
                    // Throwing sends the failure into the catch below, which logs it and tears
                    // down the half-built object.
                    throw new MissingMemberException(imageType.Name, "uvRect");
                }
                _root.SetActive(false);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not clone the game map, using the fallback map: " + ex.Message);
                Hide();
                return false;
            }
        }

        // Screen rects are GUI coordinates (top-left origin), the world map is bottom-up.
        public static void Place(Rect screenRect, Rect uv)
        {
            // Does nothing until a Show call has succeeded.
            if (!Active)
            {
                return;
            }
            // Flips GUI y to bottom-up: with screenRect y=100 and height=400 on a 1080-pixel
            // screen, yMax is 500 and the anchored y is 580, the rect's bottom edge measured from
            // the screen bottom.
            _rect.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
            _rect.sizeDelta = new Vector2(screenRect.width, screenRect.height);
            // uvRect picks the part of the texture to display, in 0..1 bottom-left coordinates.
            _uvRect.SetValue(_image, uv, null);
            SetFloat("_zoom", uv.width);
            // Each shader value is set only if the material has that property. uv.width 0.5 gives
            // _pixelSize 400; the 0.0001 floor prevents division by zero.
            SetFloat("_pixelSize", 200f / Mathf.Max(0.0001f, uv.width));
            if (_material.HasProperty("_mapCenter"))
            {
                // The centre depends on MinimapData's cached texture and pixel sizes, via
                // UVToWorld.
                _material.SetVector("_mapCenter", MinimapData.UVToWorld(uv.center));
            }
            // Activating only here means the clone is never shown before its rect and uv have been
            // set.
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }
        }

        /// <summary>
        /// Can be called when nothing is shown. Fields are nulled at once so Active turns false
        /// immediately, even though Unity's Destroy takes effect later in the frame.
        /// </summary>
        public static void Hide()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
            _root = null;
            _image = null;
            _uvRect = null;
            _rect = null;
            _material = null;
        }

        private static void SetFloat(string name, float value)
        {
            if (_material.HasProperty(name))
            {
                _material.SetFloat(name, value);
            }
        }
    }

    internal static class Lang
    {
        /// <summary>
        /// Cached result and the time of the next recheck; -1 makes the first read resolve straight
        /// away.
        /// </summary>
        private static bool _korean;
        private static float _nextCheck = -1f;

        public static bool IsKorean
        {
            get
            {
                // Unscaled time keeps the recheck running while the game is paused, so a change of
                // setting or game language shows up within about three seconds without a
                // reflection call on every lookup.
                if (Time.unscaledTime >= _nextCheck)
                {
                    _nextCheck = Time.unscaledTime + 3f;
                    _korean = ResolveKorean();
                }
                return _korean;
            }
        }

        private static bool ResolveKorean()
        {
            switch (Plugin.Language.Value)
            {
                case UiLanguage.English:
                    return false;
                case UiLanguage.Korean:
                    return true;
            }
            // Under Auto with no Localization instance, English is used.
            if (Localization.instance == null)
            {
                return false;
            }
            // Calls GetSelectedLanguage by name; a non-string result or any value other than
            // "Korean" falls back to English.
            object selected = Traverse.Create(Localization.instance).Method("GetSelectedLanguage").GetValue();
            return (selected as string) == "Korean";
        }

        /// <summary>The text of a key in the current language, with {0}.. filled from args.</summary>
        public static string T(string key, params object[] args)
        {
            // Index 1 is Korean and 0 is English. An unknown key makes the dictionary indexer
            // throw KeyNotFoundException. string.Format runs only when arguments are given, so
            // T("msg_connected", "Home") yields "Connected to 'Home'", while texts without args
            // are returned as they are.
            string text = Table[key][IsKorean ? 1 : 0];
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>
        /// Each entry holds exactly two strings, English first and Korean second, matching the
        /// index T uses.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["title_main"] = new[] { "Main Portal", "\uba54\uc778 \ud3ec\ud0c8" },
            ["title_select"] = new[] { "Portal Selector", "\ud3ec\ud0c8 \uc120\ud0dd" },
            ["main_portal"] = new[] { "Main portal", "\uba54\uc778 \ud3ec\ud0c8" },
            ["main_short"] = new[] { "Main", "\uba54\uc778" },
            ["main_tag"] = new[] { "[Main] ", "[\uba54\uc778] " },
            ["current_portal"] = new[] { "This portal", "\ud604\uc7ac \ud3ec\ud0c8" },
            ["current_main"] = new[] { "Main portal (here)", "\uba54\uc778 \ud3ec\ud0c8 (\ud604\uc7ac)" },
            ["search"] = new[] { "Search tags…", "\ud0dc\uadf8 \uac80\uc0c9…" },
            ["search_count"] = new[] { "Search tags…  ({0})", "\ud0dc\uadf8 \uac80\uc0c9…  ({0}\uac1c)" },
            ["refresh"] = new[] { "Refresh", "\uc0c8\ub85c\uace0\uce68" },
            ["map_help"] = new[] { "Wheel: zoom   ·   Drag: pan   ·   Click a portal: select", "\ud720: \ud655\ub300/\ucd95\uc18c   ·   \ub4dc\ub798\uadf8: \uc774\ub3d9   ·   \ud3ec\ud0c8 \ud074\ub9ad: \uc120\ud0dd" },
            ["no_response"] = new[] { "The server is not responding.\nMake sure this mod is installed on the server too.", "\uc11c\ubc84\uac00 \uc751\ub2f5\ud558\uc9c0 \uc54a\uc2b5\ub2c8\ub2e4.\n\uc11c\ubc84\uc5d0\ub3c4 \uc774 \ubaa8\ub4dc\uac00 \uc124\uce58\ub418\uc5b4 \uc788\ub294\uc9c0 \ud655\uc778\ud558\uc138\uc694." },
            ["loading"] = new[] { "Loading portals…", "\ud3ec\ud0c8 \ubaa9\ub85d\uc744 \ubd88\ub7ec\uc624\ub294 \uc911…" },
            ["no_portals"] = new[] { "No tagged portals yet.", "\ud0dc\uadf8\uac00 \uc788\ub294 \ud3ec\ud0c8\uc774 \uc5c6\uc2b5\ub2c8\ub2e4." },
            ["no_results"] = new[] { "No matching portals.", "\uac80\uc0c9 \uacb0\uacfc\uac00 \uc5c6\uc2b5\ub2c8\ub2e4." },
            ["no_map"] = new[] { "Map texture is not available.", "\uc9c0\ub3c4 \ud14d\uc2a4\ucc98\ub97c \uac00\uc838\uc62c \uc218 \uc5c6\uc2b5\ub2c8\ub2e4." },

            ["linked_label"] = new[] { "Linked to", "\ud604\uc7ac \uc5f0\uacb0" },
            ["none"] = new[] { "none", "\uc5c6\uc74c" },
            ["selected_label"] = new[] { "Selected", "\uc120\ud0dd" },
            ["select_hint"] = new[] { "Pick a portal from the list or the map", "\ubaa9\ub85d\uc774\ub098 \uc9c0\ub3c4\uc5d0\uc11c \ud3ec\ud0c8\uc744 \uace0\ub974\uc138\uc694" },
            ["btn_connect"] = new[] { "Connect", "\uc5f0\uacb0" },
            ["btn_disconnect"] = new[] { "Disconnect", "\uc5f0\uacb0 \ud574\uc81c" },
            ["btn_set_main"] = new[] { "Set as main", "\uba54\uc778 \uc9c0\uc815" },
            ["btn_unset_main"] = new[] { "Unset main", "\uba54\uc778 \ud574\uc81c" },
            ["btn_tag"] = new[] { "Edit tag", "\ud0dc\uadf8 \uc785\ub825" },
            ["btn_close"] = new[] { "Close", "\ub2eb\uae30" },
            ["msg_connected"] = new[] { "Connected to '{0}'", "'{0}' \ud3ec\ud0c8\uacfc \uc5f0\uacb0\ub418\uc5c8\uc2b5\ub2c8\ub2e4" },
            ["msg_disconnected"] = new[] { "Portal link removed", "\ud3ec\ud0c8 \uc5f0\uacb0\uc744 \ud574\uc81c\ud588\uc2b5\ub2c8\ub2e4" },
            ["msg_main_set"] = new[] { "This is now the main portal. Every tagged portal leads here.", "\uc774 \ud3ec\ud0c8\uc744 \uba54\uc778 \ud3ec\ud0c8\ub85c \uc9c0\uc815\ud588\uc2b5\ub2c8\ub2e4. \uc774\uc81c \ud0dc\uadf8 \ud3ec\ud0c8\uc5d0 \ub4e4\uc5b4\uac00\uba74 \uc5ec\uae30\ub85c \uc635\ub2c8\ub2e4" },
            ["msg_main_unset"] = new[] { "Main portal unset", "\uba54\uc778 \ud3ec\ud0c8 \uc9c0\uc815\uc744 \ud574\uc81c\ud588\uc2b5\ub2c8\ub2e4" },

            ["hover_selector"] = new[] { "Portal selector", "\ud3ec\ud0c8 \uc120\ud0dd\ucc3d" },
            ["hover_to_main"] = new[] { "→ Main portal ({0})", "→ \uba54\uc778 \ud3ec\ud0c8 ({0})" },

            ["legend_selected"] = new[] { "Selected", "\uc120\ud0dd" },
            ["legend_linked"] = new[] { "Linked", "\uc5f0\uacb0\ub428" },
            ["legend_me"] = new[] { "You", "\ub098" },
            ["portal_wood"] = new[] { "Wood portal", "\ub098\ubb34 \ud3ec\ud0c8" },
            ["portal_stone"] = new[] { "Stone portal", "\ub3cc \ud3ec\ud0c8" },
            ["portal_ancient"] = new[] { "Ancient portal", "\uace0\ub300 \ud3ec\ud0c8" }
        };
    }

    // Map drawing data: the game's own large map texture, plus fog of war derived from the
    // explored bits of the game's map (toggleable via config).
    internal static class MinimapData
    {
        /// <summary>
        /// Target width of the fog texture; BuildFog samples the explored grid every
        /// size/FogResolution cells.
        /// </summary>
        private const int FogResolution = 512;
        private static readonly Color FogColor = new Color(0.36f, 0.33f, 0.28f, 0.93f);
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// Fallback values used until Refresh reads positive values from the game; a zero read
        /// keeps the previous value.
        /// </summary>
        private static int _textureSize = 2048;
        private static float _pixelSize = 12f;

        public static Texture MapTexture { get; private set; }
        public static Texture FogTexture { get; private set; }
        public static Component LargeMapImage { get; private set; }
        public static Sprite PlayerMarker { get; private set; }

        /// <summary>
        /// The fog texture and its pixel buffer are reused across refreshes while the resolution
        /// stays the same.
        /// </summary>
        private static Texture2D _fog;
        private static Color32[] _fogPixels;

        /// <summary>
        /// Clears all published properties first, so references from an earlier map are not kept
        /// when no Minimap instance exists.
        /// </summary>
        public static void Refresh()
        {
            MapTexture = null;
            FogTexture = null;
            LargeMapImage = null;
            PlayerMarker = null;

            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return;
            }
            Traverse m = Traverse.Create(minimap);
            int textureSize = m.Field("m_textureSize").GetValue<int>();
            float pixelSize = m.Field("m_pixelSize").GetValue<float>();
            if (textureSize > 0)
            {
                _textureSize = textureSize;
            }
            if (pixelSize > 0f)
            {
                _pixelSize = pixelSize;
            }

            LargeMapImage = m.Field("m_mapImageLarge").GetValue() as Component;
            MapTexture = m.Field("m_mapTexture").GetValue() as Texture;
            // If the game's map texture field is empty, the texture assigned to the large map
            // image is used instead.
            if (MapTexture == null && LargeMapImage != null)
            {
                MapTexture = Traverse.Create(LargeMapImage).Property("texture").GetValue() as Texture;
            }
            Component largeMarker = m.Field("m_largeMarker").GetValue() as Component;
            // Looks up the Image component by type name, keeping this code free of a compile-time
            // reference to that UI type.
            Component image = largeMarker != null ? largeMarker.GetComponent("Image") : null;
            PlayerMarker = image != null ? Traverse.Create(image).Property("sprite").GetValue() as Sprite : null;

            // When the setting is off, FogTexture stays null after the reset above.
            if (Plugin.HideUnexploredMap.Value)
            {
                BuildFog(m);
            }
        }

        // UV (0..1, bottom-left origin) -> world position, and back.
        public static Vector2 WorldToUV(Vector3 world)
        {
            // With size 2048 and pixel size 12, the map spans 24576 world units centred on the
            // origin: world x 0 gives u 0.5, and x 12288 gives (1024+1024)/2048 = 1.0.
            float half = _textureSize / 2f;
            return new Vector2((world.x / _pixelSize + half) / _textureSize, (world.z / _pixelSize + half) / _textureSize);
        }

        /// <summary>
        /// Inverse of WorldToUV; the returned height is always 0.
        /// </summary>
        public static Vector3 UVToWorld(Vector2 uv)
        {
            float half = _textureSize / 2f;
            return new Vector3((uv.x * _textureSize - half) * _pixelSize, 0f, (uv.y * _textureSize - half) * _pixelSize);
        }

        // Soft blobby gradient per pixel so the fog reads as clouds, not a hard checkerboard.
        private static Color32 Cloud(int x, int y, int size)
        {
            // u and v run over 0..1. Two Perlin layers weighted 0.65 and 0.35 give n of about
            // 0..1, so the brightness g is about 0.78..1.18 while alpha stays at the fog colour's
            // alpha.
            float u = x / (float)size;
            float v = y / (float)size;
            float n = Mathf.PerlinNoise(u * 9f, v * 9f) * 0.65f + Mathf.PerlinNoise(u * 31f + 7f, v * 31f + 3f) * 0.35f;
            float g = 0.78f + n * 0.4f;
            Color c = FogColor;
            return new Color(c.r * g, c.g * g, c.b * g, c.a);
        }

        // The explored bits are either a BitArray or a bool[].
        private static Func<int, bool> ExploredReader(object value, int requiredLength)
        {
            // Returns null for any other type or for an array shorter than required, so BuildFog
            // never reads past its end.
            BitArray bits = value as BitArray;
            if (bits != null)
            {
                return bits.Length >= requiredLength ? new Func<int, bool>(i => bits[i]) : null;
            }
            bool[] array = value as bool[];
            return array != null && array.Length >= requiredLength ? new Func<int, bool>(i => array[i]) : null;
        }

        private static void BuildFog(Traverse minimap)
        {
            int size = _textureSize;
            // The player's own explored data is required; the shared data is optional. Without the
            // player's data, FogTexture stays null from the reset in Refresh.
            Func<int, bool> own = ExploredReader(minimap.Field("m_explored").GetValue(), size * size);
            Func<int, bool> others = ExploredReader(minimap.Field("m_exploredOthers").GetValue(), size * size);
            if (own == null)
            {
                return;
            }

            // Size 2048 gives step 4 and res 512; size 256 gives step 1 and res 256. If size is
            // not a multiple of step, the trailing cells are never sampled.
            int step = Mathf.Max(1, size / FogResolution);
            int res = size / step;
            // The texture is recreated only when the resolution changes.
            if (_fog == null || _fog.width != res)
            {
                _fog = new Texture2D(res, res, TextureFormat.RGBA32, false);
                _fog.wrapMode = TextureWrapMode.Clamp;
                _fog.filterMode = FilterMode.Bilinear;
                _fogPixels = new Color32[res * res];
            }

            for (int ty = 0; ty < res; ty++)
            {
                // Each fog pixel reads a single explored bit, the first cell of its step-by-step
                // block, with no averaging: with step 4, ty 1 and tx 2 read index 4*2048+8 = 8200.
                int rowBase = ty * step * size;
                int row = ty * res;
                for (int tx = 0; tx < res; tx++)
                {
                    int index = rowBase + tx * step;
                    // A cell is clear if either the player or others have explored it.
                    bool clear = own(index) || (others != null && others(index));
                    _fogPixels[row + tx] = clear ? Clear : Cloud(tx, ty, res);
                }
            }
            // Apply(false) uploads the pixels without generating mipmaps, matching the texture's
            // creation without mipmaps.
            _fog.SetPixels32(_fogPixels);
            _fog.Apply(false);
            // FogTexture is published only after a complete build.
            FogTexture = _fog;
        }
    }
}
