/*
 * Builds, once, a restyled copy of the game's IMGUI skin plus a set of named GUIStyles and
 * procedurally painted textures, then offers draw helpers that use them. Ensure must run first,
 * from inside OnGUI because it reads GUI.skin; it paints the textures, then copies the skin, then
 * clones the custom styles from that skin, and returns at once on every later call because Skin is
 * no longer null. The textures are small RGBA32 images filled pixel by pixel. They serve either as
 * backgrounds whose painted rim depth matches the style's border, so the rim never stretches, or
 * as tiled and stretched fills. DrawPanel, DrawTextureExcept and DrawRegion cut a see-through hole
 * out of a panel, while the label helpers draw text in several GUI.color passes to keep it
 * readable. PortalIcon looks up the game's portal piece sprite lazily and caches it.
 */
using System;
using UnityEngine;

namespace PortalSelector
{
    /// <summary>
    /// Valheim's native interface language - the rune-framed HUD panel, the wood-grain
    /// icon-list styling and the map frame - plus every procedural texture behind it.
    ///
    /// The GUISkin is a copy of the game's own skin, restyled rather than rebuilt, so
    /// everything we do not touch still renders exactly as the game intends. On top of
    /// that base the panel, list rows and map get their own brass-and-wood identity,
    /// drawn procedurally so the mod carries no asset files.
    /// </summary>
    internal static class ValheimStyle
    {
        /// <summary>
        /// Null until Ensure has run, and Ensure uses it as its built flag. MakeButtonStyle copies
        /// its font, which is why every button style is made after the skin is assigned.
        /// </summary>
        public static GUISkin Skin { get; private set; }

        // --- Palette -------------------------------------------------------------
        public static readonly Color Gold = new Color(1f, 0.72f, 0.33f);
        public static readonly Color GoldDim = new Color(0.74f, 0.56f, 0.32f);
        public static readonly Color Text = new Color(0.91f, 0.86f, 0.77f);
        public static readonly Color TextDim = new Color(0.63f, 0.58f, 0.5f);
        public static readonly Color Selected = new Color(1f, 0.8f, 0.36f);
        public static readonly Color Linked = new Color(0.45f, 0.85f, 1f);
        /// <summary>
        /// Bronze, BronzeLight and Ink stay private; they only colour this class's button faces,
        /// frames, studs and scrollbar thumb.
        /// </summary>
        private static readonly Color Bronze = new Color(0.62f, 0.46f, 0.26f);
        private static readonly Color BronzeLight = new Color(0.8f, 0.62f, 0.36f);
        private static readonly Color Ink = new Color(0.05f, 0.035f, 0.025f);

        // --- Styles (valid only after Ensure()) ---------------------------------
        public static GUIStyle Title;
        public static GUIStyle Label;
        public static GUIStyle LabelDim;
        public static GUIStyle Small;
        public static GUIStyle SectionHeader;
        public static GUIStyle Placeholder;
        public static GUIStyle ListItem;
        public static GUIStyle ListItemSelected;
        public static GUIStyle ListTag;
        public static GUIStyle ListTagSelected;
        public static GUIStyle ListDistance;
        public static GUIStyle MapLabel;
        public static GUIStyle LegendText;
        public static GUIStyle Button;
        public static GUIStyle PrimaryButton;
        public static GUIStyle CloseButton;

        /// <summary>
        /// Every style and texture field is null until this runs. Order matters: textures first,
        /// then the skin copy, then the custom styles. MakeButtonStyle reads Skin.font, and the
        /// label styles clone Skin.label, so they inherit the body font and text colour set here.
        /// </summary>
        public static void Ensure()
        {
            if (Skin != null) return;

            // Valheim's own fonts, when enabled: Averia for body text, Norse for titles.
            Font body = null, display = null;
            // The config value is read only on the first Ensure, since later calls return early,
            // so changing it afterwards does not reach these styles.
            if (Plugin.UseGameFont.Value)
            {
                // FindFont tries each name in turn, so the bold Averia wins when both are loaded.
                // The title font falls back to the body font. When neither is found both stay null
                // and the skin's own font is kept.
                body = FindFont("AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular");
                display = FindFont("Norsebold", "Norse") ?? body;
            }

            // Painted before any style because several styles below take them as backgrounds, and
            // DrawPanel, DrawCorners and DrawDivider read these fields directly.
            Wood = MakeWood(128);
            Paper = MakePaper(128);
            Vignette = MakeVignette(64);
            Disc = MakeCircle(32, false);
            Ring = MakeCircle(32, true);
            Diamond = MakeDiamond(12);
            Divider = MakeDivider(128);
            Shadow = MakeShadow(64);
            Arrow = MakeArrow(32);
            Glow = MakeGlow(64);

            // GUI.skin can only be read inside OnGUI, so Ensure must be called from there.
            // Instantiating gives a private copy, so the assignments below leave the game's shared
            // skin untouched.
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            if (body != null) Skin.font = body;
            // A new GUIStyle has no background, so windows drawn with this skin paint nothing
            // themselves; the panel look comes from DrawPanel.
            Skin.window = new GUIStyle { padding = new RectOffset(0, 0, 0, 0) };
            Skin.label = new GUIStyle(Skin.label) { fontSize = 15, richText = true, wordWrap = true };
            Skin.label.normal.textColor = Text;
            // Skin is already assigned at this point, so this button style picks up the body font.
            Skin.button = MakeButtonStyle(Bronze, 15);
            Skin.textField = new GUIStyle(Skin.textField)
            {
                fontSize = 15,
                padding = new RectOffset(8, 8, 5, 5),
                border = new RectOffset(2, 2, 2, 2)
            };
            // One bordered texture covers normal, hover, active and onNormal. The 2px style border
            // keeps the 1px rim from stretching when the field is resized.
            SetAll(
                Skin.textField,
                MakeBordered(16, 16, new Color(0.06f, 0.045f, 0.035f, 0.95f),
                             new Color(0.36f, 0.27f, 0.17f), 1),
                Text);
            // Focus swaps in a gold-rimmed variant, and onFocused shares it so a field in its on
            // state shows the same focus look.
            Skin.textField.focused.background = MakeBordered(16, 16,
                new Color(0.07f, 0.05f, 0.035f, 0.97f), GoldDim, 1);
            Skin.textField.onFocused.background = Skin.textField.focused.background;
            Skin.verticalScrollbar = new GUIStyle(Skin.verticalScrollbar)
            {
                fixedWidth = 10f,
                border = new RectOffset(2, 2, 2, 2),
                margin = new RectOffset(2, 2, 2, 2)
            };
            // A 1x1 texture stretches to any size, so the track is a plain translucent black
            // strip.
            Skin.verticalScrollbar.normal.background = MakeFlat(new Color(0f, 0f, 0f, 0.35f));
            Skin.verticalScrollbarThumb = new GUIStyle(Skin.verticalScrollbarThumb)
            {
                fixedWidth = 10f,
                border = new RectOffset(2, 2, 2, 2)
            };
            // Multiplying a Color by 0.85 scales alpha too, so the thumb fill is 85 percent
            // opaque. Its 1px ink rim is held fixed by the 2px border.
            Skin.verticalScrollbarThumb.normal.background =
                MakeBordered(10, 16, Bronze * 0.85f, Ink, 1);

            // Custom styles are clones of the restyled skin rather than hand-rolled
            // objects, so every part we do not set explicitly keeps the skin's look.
            Title = new GUIStyle(Skin.label)
            {
                fontSize = 24,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };
            // Only set when a display font was found; otherwise the title keeps the body font it
            // cloned from the skin.
            if (display != null) Title.font = display;
            Title.normal.textColor = Gold;

            // A separate clone rather than Skin.label itself, so later edits to Label or its
            // clones leave the skin alone.
            Label = new GUIStyle(Skin.label);
            LabelDim = new GUIStyle(Label);
            LabelDim.normal.textColor = TextDim;

            Small = new GUIStyle(Label)
            {
                fontSize = 13,
                wordWrap = false,
                alignment = TextAnchor.MiddleRight
            };
            Small.normal.textColor = TextDim;

            SectionHeader = new GUIStyle(Label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
            SectionHeader.normal.textColor = GoldDim;

            Placeholder = new GUIStyle(Label)
            {
                fontSize = 15,
                wordWrap = false,
                padding = new RectOffset(9, 8, 5, 5),
                fontStyle = FontStyle.Italic
            };
            // Same font size as the text field and nearly the same padding, so the hint sits where
            // typed text will appear. Its dim colour at 0.7 alpha keeps it fainter than real
            // input.
            Placeholder.normal.textColor = new Color(TextDim.r, TextDim.g, TextDim.b, 0.7f);

            // List rows get their own hover/selection states: a faint fill for hover and a
            // gold left bar for the selection, so they read as items rather than
            // buttons. The normal state stays empty - letting the scroll panel's wood show
            // through between the rows.
            ListItem = new GUIStyle
            {
                border = new RectOffset(4, 1, 1, 1)
            };
            ListItem.hover.background = MakeFlat(new Color(Gold.r, Gold.g, Gold.b, 0.08f));
            ListItem.active.background = MakeFlat(new Color(Gold.r, Gold.g, Gold.b, 0.16f));

            // The copy keeps ListItem's (4,1,1,1) border and its hover and active fills. With a
            // 4px left slice, the 3px gold bar is never stretched sideways and keeps its width on
            // rows of any length.
            ListItemSelected = new GUIStyle(ListItem);
            Texture2D selFill = MakeLeftBar(16, 4,
                new Color(1f, 0.7f, 0.3f, 0.18f), Gold, 3);
            // Normal and hover share the fill so pointing at the selected row keeps the bar
            // instead of switching to the plain hover tint. Pressing still shows the active fill
            // copied from ListItem.
            ListItemSelected.normal.background = selFill;
            ListItemSelected.hover.background = selFill;

            // Clip cuts long text at the rect's edge instead of drawing past it.
            ListTag = new GUIStyle(Label)
            {
                fontSize = 15,
                wordWrap = false,
                clipping = TextClipping.Clip,
                alignment = TextAnchor.MiddleLeft
            };
            ListTagSelected = new GUIStyle(ListTag);
            ListTagSelected.normal.textColor = Selected;

            ListDistance = new GUIStyle(Label)
            {
                fontSize = 13,
                wordWrap = false,
                alignment = TextAnchor.MiddleRight
            };
            ListDistance.normal.textColor = TextDim;

            MapLabel = new GUIStyle(Label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
            // White text means a GUI.color tint, as applied by ShadowLabel and OutlineLabel, comes
            // out exactly as the tint colour.
            MapLabel.normal.textColor = Color.white;

            // Cloned from Small, so it keeps 13pt and no wrapping but is left aligned and uses the
            // full text colour.
            LegendText = new GUIStyle(Small)
            {
                alignment = TextAnchor.MiddleLeft
            };
            LegendText.normal.textColor = Text;

            // The skin's bronze button is reused unchanged for ordinary buttons.
            Button = Skin.button;

            // A gold-bordered button style for primary actions.
            PrimaryButton = MakeButtonStyle(Gold, 16);
            // The gold rim comes from MakeButtonStyle's normal state. Bold text and a gold normal
            // colour set it further apart from ordinary buttons.
            PrimaryButton.fontStyle = FontStyle.Bold;
            PrimaryButton.normal.textColor = Gold;

            // A bronze button style for the close buttons.
            CloseButton = MakeButtonStyle(Bronze, 16);
            // Zero side padding gives the label the whole width, and 2px of bottom padding lifts
            // it slightly.
            CloseButton.padding = new RectOffset(0, 0, 0, 2);

            // Panel frame: a bronze-and-ink border drawn over the wood.
            Frame = new GUIStyle
            {
                border = new RectOffset(6, 6, 6, 6)
            };
            // The 6px border matches the six rim rows MakeFrame paints, so the rim keeps its width
            // at any panel size while the clear centre stretches over the wood.
            Frame.normal.background = MakeFrame(32);
            MapFrame = new GUIStyle
            {
                border = new RectOffset(14, 14, 14, 14)
            };
            // The 14px border likewise covers the fourteen painted layers of MakeMapFrame, from
            // the ink rim to the end of the drop shade.
            MapFrame.normal.background = MakeMapFrame(48);
            Plaque = new GUIStyle
            {
                border = new RectOffset(3, 3, 3, 3),
                padding = new RectOffset(10, 10, 4, 4)
            };
            // Plaque pads its content 10px sideways and 4px vertically inside a 1px bronze rim.
            Plaque.normal.background = MakeBordered(16, 16,
                new Color(0.11f, 0.08f, 0.055f, 0.9f), new Color(0.5f, 0.37f, 0.21f, 0.95f), 1);
            MapButton = MakeButtonStyle(Bronze, 18);
            MapButton.padding = new RectOffset(0, 0, 0, 2);
            MapButton.fontStyle = FontStyle.Bold;
            // Cloned from Title, so it keeps the display font and centred alignment, but in white
            // so it can be tinted.
            CompassLetter = new GUIStyle(Title)
            {
                fontSize = 18
            };
            CompassLetter.normal.textColor = Color.white;
            TooltipTitle = new GUIStyle(Label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
            TooltipTitle.normal.textColor = Color.white;
            TooltipBody = new GUIStyle(Label)
            {
                fontSize = 12,
                wordWrap = false
            };
            TooltipBody.normal.textColor = Color.white;

            // A dim, half-transparent well with a 1px bronze rim held fixed by the 2px border.
            Inset = new GUIStyle
            {
                border = new RectOffset(2, 2, 2, 2)
            };
            Inset.normal.background = MakeBordered(16, 16,
                new Color(0.03f, 0.025f, 0.02f, 0.55f),
                new Color(0.4f, 0.3f, 0.18f, 0.9f), 1);
        }

        /// <summary>The stock wood-portal icon, taken from the portal prefab's piece.
        /// Searched once the scene is up - the prefab is not available during Awake.</summary>
        private static bool _iconSearched;
        private static Sprite _portalIcon;
        /// <summary>
        /// While ZNetScene.instance is missing this returns null without setting _iconSearched, so
        /// the lookup is retried on later reads. Once the scene exists, the search runs one time
        /// and its result is cached for good, whether found or null.
        /// </summary>
        public static Sprite PortalIcon
        {
            get
            {
                if (_portalIcon != null || _iconSearched) return _portalIcon;
                if (ZNetScene.instance == null) return null;
                _iconSearched = true;
                // A missing prefab or Piece component gives null rather than an exception. That
                // null is cached because the search flag is already set.
                GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                _portalIcon = piece != null ? piece.m_icon : null;
                return _portalIcon;
            }
        }

        /// <summary>Draws a sprite, honouring its atlas rect. Returns false when the sprite
        /// has no usable texture so the caller can fall back to its own art.</summary>
        public static bool DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return false;
            try
            {
                Texture tex = sprite.texture;
                Rect r = sprite.textureRect;
                // textureRect is in pixels with a bottom-left origin, the same orientation as GUI
                // texture coordinates, so dividing by the texture size gives the 0..1 sub-rect.
                // For example, a 64x64 sprite at (64, 0) in a 256x128 atlas maps to (0.25, 0,
                // 0.25, 0.5).
                GUI.DrawTextureWithTexCoords(rect, tex, new Rect(
                    r.x / tex.width, r.y / tex.height,
                    r.width / tex.width, r.height / tex.height));
                return true;
            }
            catch (Exception)   // unreadable / still-loading texture
            {
                return false;
            }
        }

        /// <summary>
        /// Procedural textures, null until Ensure. Each is made with HideAndDontSave, so it
        /// survives scene loads and is not freed by unused-asset unloading.
        /// </summary>
        public static Texture2D Wood, Paper, Vignette, Disc, Ring, Diamond, Divider;
        public static Texture2D Shadow;
        public static Texture2D Arrow;
        public static Texture2D Glow;
        /// <summary>
        /// These styles are also filled in near the end of Ensure and are null before it.
        /// </summary>
        public static GUIStyle Inset;
        public static GUIStyle Frame;
        public static GUIStyle MapFrame;
        public static GUIStyle Plaque;
        public static GUIStyle MapButton;
        public static GUIStyle CompassLetter;
        public static GUIStyle TooltipTitle;
        public static GUIStyle TooltipBody;

        /// <summary>Draws the shared panel: a translucent wood plate filling the panel
        /// outside the hole, a soft vignette over it and the rune frame drawn on top. The
        /// world stays visible through the hole.</summary>
        public static void DrawPanel(Rect rect, Rect hole)
        {
            // Drawn back to front: tiled wood, then the stretched vignette over it, both skipping
            // the hole, then the frame and corner studs on top. The frame's clear centre keeps the
            // hole see-through, and a zero-sized hole fills the whole panel.
            DrawTextureExcept(rect, hole, Wood, tiled: true);
            DrawTextureExcept(rect, hole, Vignette, tiled: false);
            GUI.Box(rect, GUIContent.none, Frame);
            // An offset of -2 pushes each 12px stud 2px outside the panel's corners, so it sits
            // over the frame rim.
            DrawCorners(rect, 12f, -2f);
        }

        /// <summary>Draws a texture over a rect, leaving out the hole.</summary>
        public static void DrawTextureExcept(Rect full, Rect hole, Texture tex, bool tiled)
        {
            // An empty or negative hole leaves nothing out, so the texture covers the whole rect
            // in one draw.
            if (hole.width <= 0f || hole.height <= 0f)
            {
                DrawRegion(full, full, tex, tiled);
                return;
            }

            // The hole is clamped into the rect first. hx and hy hold its left and top edges, hw
            // and hh its right and bottom edges. A hole partly or wholly outside the rect then
            // yields zero-sized strips that DrawRegion skips.
            float hx = Mathf.Clamp(hole.x, full.x, full.xMax);
            float hw = Mathf.Clamp(hole.xMax, full.x, full.xMax);
            float hy = Mathf.Clamp(hole.y, full.y, full.yMax);
            float hh = Mathf.Clamp(hole.yMax, full.y, full.yMax);
            // The area around the hole is split into four non-overlapping strips: full-width bands
            // above and below, then left and right pieces spanning only the hole's height.
            // Example: full (0,0,100,100) with hole (20,30,50,40) gives a top band y 0..30, a
            // bottom band y 70..100, and left x 0..20 and right x 70..100 pieces for y 30..70.
            DrawRegion(full, new Rect(full.x, full.y, full.width, hy - full.y), tex, tiled);
            DrawRegion(full, new Rect(full.x, hh, full.width, full.yMax - hh), tex, tiled);
            DrawRegion(full, new Rect(full.x, hy, hx - full.x, hh - hy), tex, tiled);
            DrawRegion(full, new Rect(hw, hy, full.xMax - hw, hh - hy), tex, tiled);
        }

        /// <summary>
        /// Texture coordinates are taken relative to the full rect, not to the piece, so the strips
        /// line up seamlessly as if one draw had covered the whole panel.
        /// </summary>
        private static void DrawRegion(Rect full, Rect part, Texture tex, bool tiled)
        {
            if (part.width <= 0f || part.height <= 0f) return;
            // Tiled mode measures in texture pixels, so one copy repeats every tex.width screen
            // pixels; this needs Repeat wrap, which Wood has. Stretched mode maps the full rect
            // onto 0..1 once. GUI y grows downward while v grows upward, hence the negated and
            // one-minus terms. Example, stretched with full height 100: the bottom band y 70..100
            // gets v 0 to 0.3, the texture's bottom 30 percent.
            Rect tc = tiled
                ? new Rect((part.x - full.x) / tex.width, -(part.yMax - full.y) / tex.height,
                           part.width / tex.width, part.height / tex.height)
                : new Rect((part.x - full.x) / full.width, 1f - (part.yMax - full.y) / full.height,
                           part.width / full.width, part.height / full.height);
            GUI.DrawTextureWithTexCoords(part, tex, tc);
        }

        /// <summary>Framing studs: small bronze diamonds at the four corners.</summary>
        public static void DrawCorners(Rect rect, float d, float offset)
        {
            GUI.DrawTexture(new Rect(rect.x + offset, rect.y + offset, d, d), Diamond);
            GUI.DrawTexture(new Rect(rect.xMax - d - offset, rect.y + offset, d, d), Diamond);
            GUI.DrawTexture(new Rect(rect.x + offset, rect.yMax - d - offset, d, d), Diamond);
            GUI.DrawTexture(new Rect(rect.xMax - d - offset, rect.yMax - d - offset, d, d), Diamond);
        }

        public static void DrawDivider(float x, float y, float width)
        {
            // The 2px height matches the texture's two rows, so the gold line and its shadow each
            // take one screen row while the width stretches the fade.
            GUI.DrawTexture(new Rect(x, y, width, 2f), Divider, ScaleMode.StretchToFill);
        }

        /// <summary>A shadow pass then the text over it, so gold and teal read against any terrain.</summary>
        public static void ShadowLabel(Rect r, string text, GUIStyle style, Color color)
        {
            // GUI.color tints everything drawn after it, so it is saved, set for each pass and
            // restored. Both passes multiply by the caller's alpha, so fading the enclosing
            // GUI.color fades the text and its shadow together. The shadow sits 1px down and
            // right.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * prev.a);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        /// <summary>An outline pass for text without a solid scrim behind it.</summary>
        public static void OutlineLabel(Rect r, string text, GUIStyle style, Color color)
        {
            Color prev = GUI.color;
            // Five dark copies go down first: one per side at 1px, plus one at (1, 2) that
            // thickens the lower right into a slight drop shadow. The coloured text then goes on
            // top.
            GUI.color = new Color(0.03f, 0.02f, 0.01f, 0.9f * prev.a);
            GUI.Label(new Rect(r.x - 1, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x + 1, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y - 1, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y + 1, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x + 1, r.y + 2, r.width, r.height), text, style);
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        private static Font FindFont(params string[] names)
        {
            // Scans every loaded Font, including ones not placed in a scene. Names are tried in
            // priority order, each against the whole list, so the first name wins whenever both
            // are loaded; null if none match.
            Font[] all = Resources.FindObjectsOfTypeAll<Font>();
            foreach (string n in names)
                foreach (Font f in all)
                    if (f != null && f.name == n) return f;
            return null;
        }

        /// <summary>A button style with gradient normal/hover/active backgrounds and the
        /// given border colour on the normal state.</summary>
        private static GUIStyle MakeButtonStyle(Color border, int fontSize)
        {
            // The 4px border covers the ink rim, the coloured rim and the highlight line painted
            // by MakeButtonTex, so only the gradient centre stretches.
            GUIStyle s = new GUIStyle
            {
                fontSize = fontSize,
                richText = true,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(4, 4, 4, 4),
                padding = new RectOffset(10, 10, 4, 4)
            };
            // Takes the skin's body font when the skin exists and has one; otherwise the style's
            // font stays unset.
            if (Skin != null && Skin.font != null) s.font = Skin.font;
            // Hover gets a lighter gradient and a gold rim. Active gets a darker face whose
            // gradient runs the other way, darker at the top, with a light bronze rim. Only the
            // normal rim uses the requested colour.
            s.normal.background = MakeButtonTex(
                new Color(0.27f, 0.20f, 0.14f), new Color(0.15f, 0.11f, 0.08f), border);
            s.hover.background = MakeButtonTex(
                new Color(0.36f, 0.27f, 0.18f), new Color(0.20f, 0.15f, 0.10f), Gold);
            s.active.background = MakeButtonTex(
                new Color(0.12f, 0.09f, 0.06f), new Color(0.20f, 0.15f, 0.10f), BronzeLight);
            s.normal.textColor = Text;
            s.hover.textColor = Gold;
            s.active.textColor = Selected;
            return s;
        }

        private static void SetAll(GUIStyle s, Texture2D bg, Color text)
        {
            // One texture serves normal, hover, active and onNormal, so the style does not change
            // on hover or press. The focused background is left for the caller to set.
            s.normal.background = s.hover.background = s.active.background =
                s.onNormal.background = bg;
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
        }

        // --- Procedural textures -------------------------------------------------

        private static Texture2D NewTex(int w, int h, bool repeat = false)
        {
            // RGBA32 with no mipmaps and bilinear filtering. Clamp is the default so bordered and
            // stretched textures never sample the opposite edge; only tiled fills ask for Repeat.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D MakeFlat(Color c)
        {
            // A 1x1 texture stretched to any rect gives a solid colour fill.
            var t = NewTex(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>A fill with a hard-edged border cut <paramref name="thickness"/> px deep.</summary>
        private static Texture2D MakeBordered(int w, int h, Color fill, Color border, int thickness)
        {
            var t = NewTex(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // edge is the pixel's distance, in rows or columns, to the nearest side. With
                    // thickness 1 on 16x16, only the outermost ring is border, such as (0,7) or
                    // (15,3), while (1,1) is fill.
                    int edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(w - 1 - x, h - 1 - y));
                    t.SetPixel(x, y, edge < thickness ? border : fill);
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D MakeLeftBar(int w, int h, Color fill, Color bar, int barWidth)
        {
            // Columns 0 to barWidth-1 form the bar, counted from the left edge. Every row is
            // identical, so the height only matters for slicing.
            var t = NewTex(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, x < barWidth ? bar : fill);
            t.Apply();
            return t;
        }

        /// <summary>A vertical gradient button face with an ink rim, a coloured border
        /// and a faint highlight line near the top.</summary>
        private static Texture2D MakeButtonTex(Color top, Color bottom, Color border)
        {
            Texture2D t = NewTex(16, 32);
            for (int y = 0; y < 32; y++)
            {
                // Texture2D row 0 is the bottom, so y/31 runs from the bottom colour at row 0 to
                // the top colour at row 31.
                Color fill = Color.Lerp(bottom, top, y / 31f);
                for (int x = 0; x < 16; x++)
                {
                    // d is the depth from the nearest edge: depth 0 is the ink rim, depth 1 the
                    // given border colour, deeper pixels the gradient. The highlight applies only
                    // at depth 2 on row 29, the third row from the top, giving one line along the
                    // upper edge for x 2 to 13.
                    int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(15 - x, 31 - y));
                    Color c = d == 0 ? Ink : d == 1 ? border : fill;
                    if (d == 2 && y == 29) c = Color.Lerp(fill, Color.white, 0.12f);   // top highlight
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>Panel frame: an ink rim, bronze bands and an inner dark line, with a
        /// soft shadow just inside.</summary>
        private static Texture2D MakeFrame(int size)
        {
            Texture2D t = NewTex(size, size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                    Color c;
                    // Bronze * 0.7f scales alpha to 0.7 as well, which the opacity override below
                    // lifts back to 1. Depths 0 to 5 are the six rows kept by Frame's 6px border,
                    // and anything deeper is clear so the wood shows through the stretched centre.
                    if (d == 0) c = Ink;
                    else if (d == 1) c = BronzeLight;                      // bronze highlight line
                    else if (d == 2) c = Bronze;
                    else if (d == 3) c = Bronze * 0.7f;
                    else if (d == 4) c = Ink;                              // dark rim
                    else if (d == 5) c = new Color(0f, 0f, 0f, 0.35f);     // inner shadow
                    else c = Color.clear;

                    // The rim is opaque; only the inner shadow stays translucent.
                    c.a = d <= 4 ? 1f : c.a;
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>Valheim's dark wood backing, tiled. A few sine octaves across and
        /// around the texture give it the grain of a board rather than flat noise.</summary>
        private static Texture2D MakeWood(int size)
        {
            // Repeat wrap is required because DrawRegion tiles this texture.
            Texture2D t = NewTex(size, size, repeat: true);
            Color dark = new Color(0.15f, 0.115f, 0.085f, 0.97f);
            // f is one full sine cycle across the texture, and every term uses a whole number of
            // cycles (2, 5, 9, 31 and 3). Values therefore match at opposite edges and the tile
            // repeats without a seam.
            float f = Mathf.PI * 2f / size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The grain wanders: the bands are displaced by slow horizontal
                    // waves, then a finer second phase is laid over them.
                    float wander = 1.6f * Mathf.Sin(x * f * 2f + 1.3f)
                                 + 0.7f * Mathf.Sin(x * f * 5f + 0.4f);
                    float band = Mathf.Sin(y * f * 9f + wander) * 0.5f + 0.5f;
                    float fine = Mathf.Sin(y * f * 31f + wander * 2.3f + x * f * 3f) * 0.5f + 0.5f;
                    // mul ranges from 0.82 to 1.12. At the brightest, a pixel's red is 0.15 x 1.12
                    // = 0.168; at the darkest it is 0.123. Alpha stays 0.97 throughout.
                    float mul = 0.82f + band * 0.22f + fine * 0.08f;
                    t.SetPixel(x, y, new Color(dark.r * mul, dark.g * mul, dark.b * mul, dark.a));
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>Faint tiled parchment texture. Soft warm lozenges form a moiré field
        /// that reads as paper fibre without any hard lines.</summary>
        private static Texture2D MakePaper(int size)
        {
            // Tiled with Repeat and built from whole-cycle sines like the wood, so it too repeats
            // seamlessly.
            Texture2D t = NewTex(size, size, repeat: true);
            Color ink = new Color(0.35f, 0.27f, 0.16f);   // warm parchment ink
            float f = Mathf.PI * 2f / size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float a = Mathf.Sin(x * f * 3f + Mathf.Sin(y * f * 2f) * 2f);
                    float b = Mathf.Sin(y * f * 5f + Mathf.Sin(x * f * 4f) * 1.5f) * 0.6f;
                    float n = a + b + Mathf.Sin((x + y) * f * 11f) * 0.25f;   // lozenge field
                    // n spans about -1.85 to 1.85, so alpha would run from -0.013 to 0.153. The
                    // clamp floors the low end at 0, leaving some patches fully clear.
                    float alpha = Mathf.Clamp01(0.07f + n * 0.045f);
                    t.SetPixel(x, y, new Color(ink.r, ink.g, ink.b, alpha));
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>Edge vignette for the panel: transparent at the centre, darkening
        /// toward the edges and corners.</summary>
        private static Texture2D MakeVignette(int size)
        {
            Texture2D t = NewTex(size, size);
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are 0 at the centre and 1 at the edges. r mixes a square measure
                    // (60 percent) with a round one (40 percent), so the darkening follows the
                    // sides but is strongest in the corners.
                    float dx = Mathf.Abs(x - half) / half, dy = Mathf.Abs(y - half) / half;
                    float r = Mathf.Max(dx, dy) * 0.6f + Mathf.Sqrt(dx * dx + dy * dy) * 0.4f;
                    // Nothing darkens until r passes 0.6. At an edge midpoint r is 1.0, giving
                    // about 0.53 alpha; at a corner r is about 1.17, clamped to full, giving the
                    // maximum 0.55.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1.05f, r)) * 0.55f;
                    t.SetPixel(x, y, new Color(0.02f, 0.012f, 0.008f, a));
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>Soft drop shadow, fading to nothing toward its edge.</summary>
        private static Texture2D MakeShadow(int size)
        {
            Texture2D t = NewTex(size, size);
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x - half) / half, dy = Mathf.Abs(y - half) / half;
                    // Taking the larger of dx and dy gives a square falloff: a full 0.6 alpha
                    // while d is at most 0.55, easing to zero at the edges.
                    float d = Mathf.Max(dx, dy);
                    float a = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, d))) * 0.6f;
                    t.SetPixel(x, y, new Color(0f, 0f, 0f, a));
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D MakeCircle(int size, bool ring)
        {
            Texture2D t = NewTex(size, size);
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance is measured from each pixel centre. fill is 1 more than a pixel
                    // inside the radius and ramps to 0 across the last pixel, which gives an
                    // antialiased edge. For size 32 the ring factor is 0 inside radius 12 and 1
                    // beyond 13, so the ring is a band from about 12 to 16 pixels out.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(half, half));
                    float fill = Mathf.Clamp01(half - d);                 // soft 1px edge
                    float a = ring ? fill * Mathf.Clamp01(d - (half - 4f)) : fill;  // ring = outer band
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D MakeDiamond(int size)
        {
            Texture2D t = NewTex(size, size);
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance scaled so that 1 reaches the edge midpoints. Beyond 1 is
                    // clear, 0.72 to 1 is an ink outline, and inside is a gradient from gold at
                    // the centre to mostly bronze near the outline.
                    float d = (Mathf.Abs(x - half) + Mathf.Abs(y - half)) / half;
                    Color c = d > 1f ? Color.clear
                        : d > 0.72f ? Ink
                        : Color.Lerp(BronzeLight, Gold, 1f - d);
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        private static Texture2D MakeMapFrame(int size)
        {
            Texture2D t = NewTex(size, size);
            Color woodDark = new Color(0.2f, 0.15f, 0.1f);
            Color woodLight = new Color(0.3f, 0.22f, 0.15f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Depths 0 to 13 are painted layers, matching MapFrame's 14px border: ink, two
                    // bronze rims, four wood rows shading from light at depth 3 to dark at depth
                    // 6, a dim bronze line, an ink line, then five shade rows fading from 0.5
                    // alpha at depth 9 to 0.1 at depth 13.
                    int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                    Color c;
                    if (d == 0) c = Ink;
                    else if (d == 1) c = BronzeLight;                      // bronze rim line
                    else if (d == 2) c = Bronze;
                    else if (d < 7) c = Color.Lerp(woodLight, woodDark, (d - 3) / 3f);
                    else if (d == 7) c = Bronze * 0.8f;
                    else if (d == 8) c = Ink;
                    else if (d < 14) c = new Color(0f, 0f, 0f, 0.5f * (1f - (d - 9) / 5f));  // drop shade
                    else c = Color.clear;
                    // Forces depths 0 to 8 opaque, undoing the 0.8 alpha that Bronze * 0.8f
                    // carries.
                    if (d <= 8) c.a = 1f;
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>An upward chevron arrow: white fill, so it can be tinted when drawn,
        /// with a dark outline.</summary>
        private static Texture2D MakeArrow(int size)
        {
            Texture2D t = NewTex(size, size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Sampled at pixel centres. Pixels inside the shape are white, so a GUI.color
                    // tint sets the arrow colour. Outside pixels within squared distance 5 of a
                    // filled point, offsets up to (2,1), become the dark outline, about 2px thick.
                    float px = x + 0.5f, py = y + 0.5f;
                    Color c = Color.clear;
                    if (Inside(px, py)) c = Color.white;
                    else
                    {
                        // The break leaves only the inner loop; the outer loop's c.a == 0f test
                        // then ends the search.
                        for (int dy = -2; dy <= 2 && c.a == 0f; dy++)
                            for (int dx = -2; dx <= 2; dx++)
                                if (dx * dx + dy * dy <= 5 && Inside(px + dx, py + dy))
                                { c = new Color(0.05f, 0.03f, 0.02f, 1f); break; }
                    }
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;

            // The chevron is the large triangle from the tip near the top to two base corners,
            // minus a smaller triangle on the same corners with its apex at 34 percent height,
            // which cuts the notch. Texture y grows upward, so the tip at 94 percent points up
            // when drawn.
            bool Inside(float px, float py)
            {
                float s = size;
                Vector2 tip = new Vector2(s * 0.5f, s * 0.94f);
                Vector2 bl = new Vector2(s * 0.16f, s * 0.08f);
                Vector2 br = new Vector2(s * 0.84f, s * 0.08f);
                return InTriangle(new Vector2(px, py), tip, bl, br)
                    && !InTriangle(new Vector2(px, py), new Vector2(s * 0.5f, s * 0.34f), bl, br);
            }
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each cross product gives the side of one edge the point lies on. The point is inside
            // when no two signs disagree, so points on an edge count as inside and either winding
            // order works.
            float Cross(Vector2 o, Vector2 u, Vector2 v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            float d1 = Cross(p, a, b), d2 = Cross(p, b, c), d3 = Cross(p, c, a);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static Texture2D MakeGlow(int size)
        {
            Texture2D t = NewTex(size, size);
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // d is 0 at the centre and 1 at the inscribed circle's edge. Squaring the
                    // linear falloff makes the glow drop faster, so halfway out alpha is 0.25, and
                    // the corners beyond the circle stay clear.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(half, half)) / half;
                    float a = Mathf.Clamp01(1f - d);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>A short ornament rule: fades at both ends, gold in the middle.</summary>
        private static Texture2D MakeDivider(int width)
        {
            Texture2D t = NewTex(width, 2);
            for (int x = 0; x < width; x++)
            {
                // A half sine across the width: 0 at both ends, 1 in the middle. Row 1 is the
                // upper row in texture space and holds the gold line; row 0 below it is a fainter
                // black shadow.
                float fade = Mathf.Sin((x / (float)(width - 1)) * Mathf.PI);
                t.SetPixel(x, 1, new Color(Gold.r, Gold.g, Gold.b, fade * 0.8f));
                t.SetPixel(x, 0, new Color(0f, 0f, 0f, fade * 0.6f));
            }
            t.Apply();
            return t;
        }
    }
}
