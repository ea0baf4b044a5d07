/*
 * Exercises the map area of the selector window. With UseGameMap on, the game's RawImage map is
 * moved into the window, and its uvRect carries the zoom and pan. With it off, a paper map and a
 * fog texture are drawn instead. Open places a wood portal at the origin and a stone portal tagged
 * Home 1200 m east, walks to the first portal and presses E. Pin positions are read from what the
 * last frame drew, so clicks and wheel steps use screen coordinates.
 */
using System.Linq;
using PortalSelector;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MapTests
{
    /// <summary>
    /// The game map is the only active RawImage; SingleOrDefault gives null when none is active and
    /// throws if two are.
    /// </summary>
    private static RawImage GameMap => Resources.FindObjectsOfTypeAll<RawImage>().SingleOrDefault(i => i.gameObject.activeInHierarchy);

    private static Host Open()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_stone 1200 0 Home\ngoto 1\nkey E");
        return host;
    }

    // Job 6: the game's large map placed over the map area, pins that select, the tooltip.
    [Fact]
    public void TheGameMapIsPlacedInTheWindowAndItsPinsSelect()
    {
        Host host = Open();
        var rect = (RectTransform)GameMap.transform;
        // The y value is bottom-anchored: 1080 - 281 - 532 = 267 turns a top offset of 281 for a
        // 532-high area into a y measured from the bottom.
        Assert.Equal(new Vector2(723f, 1080f - 281f - 532f), rect.anchoredPosition);
        Assert.Equal(new Vector2(808f, 532f), rect.sizeDelta);
        // Opening shows a quarter of the map's height, which is zoom 4 on the 1..48 scale.
        Assert.Equal(0.25f, GameMap.uvRect.height, 4);
        // The material's _zoom follows the visible UV width.
        Assert.Equal(GameMap.uvRect.width, GameMap.material.GetFloat("_zoom"));
        Assert.Contains("N", World.Screen);
        Assert.Contains("This portal", World.Screen);

        Vector2 pin = World.Pin("Home");
        host.Do(FormattableString($"clickat {pin.x} {pin.y}"));
        Assert.Contains(World.Screen, s => s.StartsWith("Selected") && s.Contains("Home"));
        Assert.Contains("1.2km   ·   Stone portal", World.Screen);

        host.Do("key Escape\nkey E\nclick Home\nwait 0.1");
        // Choosing Home from the list centres the view on its world position and sets the zoom to
        // 6, a visible height of 1/6.
        Assert.Equal(MinimapData.WorldToUV(new Vector3(1200f, 0f, 0f)).x, GameMap.uvRect.center.x, 4);
        Assert.Equal(1f / 6f, GameMap.uvRect.height, 4);
    }

    // Job 6: without the game map, the paper map with fog; without a map texture, a note.
    [Fact]
    public void ThePaperMapHidesWhatNobodyExploredAndANoteStandsInForNoMap()
    {
        Plugin.UseGameMap.Value = false;
        try
        {
            Host host = World.New();
            host.Do("portal portal_wood 0 0\nexplore 0 0 600\ngoto 1\nkey E");
            Assert.Null(GameMap);
            // The paper map appears among the drawn records with the texture name as its text.
            Assert.Contains(StandInLoop.Drawn, r => r.Text == "_mapTexture");
            var fog = (Texture2D)MinimapData.FogTexture;
            // The fog is clear (alpha 0) at the explored centre and opaque 20 pixels to the right,
            // outside the explored circle.
            Assert.Equal(0f, fog.GetPixel(fog.width / 2, fog.height / 2).a);
            Assert.True(fog.GetPixel(fog.width / 2 + 20, fog.height / 2).a > 0.9f);

            // Without the Minimap there is no map texture, so reopening the window must show the
            // note.
            Object.Destroy(Minimap.instance);
            host.Do("key Escape\nkey E");
            Assert.Contains("Map texture is not available.", World.Screen);
        }
        finally { Plugin.UseGameMap.Value = true; }
    }

    [Fact]
    public void WorldAndMapCoordinatesRoundTrip()
    {
        // The map spans ±12288 m: x 0 maps to u 0.5 and x 12288 maps to u 1, so one UV unit covers
        // 24576 m.
        Assert.Equal(new Vector2(0.5f, 0.5f), MinimapData.WorldToUV(Vector3.zero));
        Assert.Equal(1f, MinimapData.WorldToUV(new Vector3(12288f, 0f, 0f)).x);
        // The round trip comes back within 0.01 m on both axes.
        Vector3 back = MinimapData.UVToWorld(MinimapData.WorldToUV(new Vector3(1200f, 0f, -600f)));
        Assert.Equal(1200f, back.x, 2);
        Assert.Equal(-600f, back.z, 2);
    }

    // The wheel zooms at the cursor within 1..48; dragging pans; the view stays on the map.
    [Fact]
    public void TheViewZoomsAtTheCursorPansAndStaysOnTheMap()
    {
        Host host = Open();
        Vector2 pin = World.Pin("Home");
        // Thirty wheel steps push past the cap and clamp at zoom 48, and the pin stays under the
        // cursor to the pixel.
        host.Do(FormattableString($"wheel {pin.x} {pin.y} 30\nwait 0.1"));
        Assert.Equal(1f / 48f, GameMap.uvRect.height, 5);
        Assert.Equal(pin.x, World.Pin("Home").x, 0);
        Assert.Equal(pin.y, World.Pin("Home").y, 0);

        float x = GameMap.uvRect.x;
        host.Do("drag 1000 500 1080 500\nwait 0.1");
        // Dragging 80 px right across the 808-px area moves the view left by 80/808 of the visible
        // UV width.
        Assert.Equal(x - 80f / 808f * GameMap.uvRect.width, GameMap.uvRect.x, 5);

        host.Do(FormattableString($"wheel {pin.x} {pin.y} -40\nwait 0.1"));
        // Forty steps out clamp at zoom 1, where the whole map shows, so the view is pulled back
        // to centre 0.5, 0.5.
        Assert.Equal(1f, GameMap.uvRect.height, 5);
        Assert.Equal(new Vector2(0.5f, 0.5f), GameMap.uvRect.center);
    }

    [Fact]
    public void APinIsHitWithinItsRadiusOnly()
    {
        Host host = Open();
        Vector2 pin = World.Pin("Home");
        // A click 20 px off the pin misses and a click 12 px off hits, so the hit radius lies
        // between the two.
        host.Do(FormattableString($"clickat {pin.x + 20f} {pin.y}"));
        Assert.DoesNotContain(World.Screen, s => s.StartsWith("Selected") && s.Contains("Home"));
        host.Do(FormattableString($"clickat {pin.x + 12f} {pin.y}"));
        Assert.Contains(World.Screen, s => s.StartsWith("Selected") && s.Contains("Home"));
    }

    /// <summary>
    /// Formats with the invariant culture so coordinates are written with a dot as decimal
    /// separator on any machine.
    /// </summary>
    private static string FormattableString(System.FormattableString s) => System.FormattableString.Invariant(s);
}
