/*
 * Checks three things: the open window blocks game input and gives it back after closing, the UI
 * language follows the game or the Language setting, and the window uses the game's fonts only
 * with UseGameFont on. Each test resets in finally whatever settings it changes, because the
 * plugin's settings are static and outlast the test.
 */
using PortalSelector;
using UnityEngine;
using Xunit;

public class WindowTests
{
    // Job 15: while the window is open the game takes no input; afterwards all is as before.
    [Fact]
    public void WhileOpenTheGameTakesNoInputAndAfterwardsItDoes()
    {
        Host host = World.New();
        // Tab and M pressed while the window is open must not open the inventory or the map.
        host.Do("portal portal_wood 0 0\ngoto 1\nkey E\nkey Tab\nkey M");
        Assert.False(InventoryGui.IsVisible());
        Assert.False(Minimap.IsOpen());
        Assert.False(Host.Player.TakeInput());
        Assert.False(Host.Player.GetComponent<PlayerController>().TakeInput());
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        // E while open does not interact with the portal, and Escape closes the window without
        // opening the menu.
        Assert.DoesNotContain("Portal interact", host.Do("key E\nkey Escape"));
        Assert.False(Menu.IsVisible());

        // After 0.1 s the player takes input again, and the cursor is locked and hidden.
        host.Do("wait 0.1");
        Assert.True(Host.Player.TakeInput());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        host.Do("key Tab");
        Assert.True(InventoryGui.IsVisible());
        host.Do("key Tab\nkey M");
        Assert.True(Minimap.IsOpen());
        host.Do("key M\nkey Escape");
        Assert.True(Menu.IsVisible());
    }

    // Job 16: Auto follows the game's language; English or Korean win over it.
    [Fact]
    public void KoreanFollowsTheGameUnlessTheSettingSaysOtherwise()
    {
        Host host = World.New();
        try
        {
            // A language change shows up after waiting more than three seconds.
            host.Do("portal portal_wood 0 0\nlanguage Korean\nwait 3.5\ngoto 1\nkey E");
            Assert.Contains("포탈 선택", World.Screen);
            Plugin.Language.Value = UiLanguage.English;
            host.Do("wait 3.5");
            Assert.Contains("Portal Selector", World.Screen);
            Plugin.Language.Value = UiLanguage.Korean;
            // The Korean setting wins even when the game switches to English.
            host.Do("language English\nwait 3.5");
            Assert.Contains("포탈 선택", World.Screen);
        }
        finally
        {
            Plugin.Language.Value = UiLanguage.Auto;
            // Puts the game back in English for later tests.
            host.Do("language English\nwait 3.5");
        }
    }

    // Job 17: the Valheim skin with the game's fonts, or the default font without UseGameFont.
    [Fact]
    public void TheWindowUsesTheGameFontsOnlyWhenAskedTo()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\ngoto 1\nkey E");
        // The title uses Norsebold, and buttons use AveriaSerifLibre-Bold, the same font object
        // the skin holds.
        Assert.Equal("Norsebold", World.Control("Portal Selector").Font.name);
        Assert.Equal("AveriaSerifLibre-Bold", World.Control("Refresh").Font.name);
        Assert.Same(ValheimStyle.Skin.font, World.Control("Refresh").Font);

        var skin = typeof(ValheimStyle).GetProperty(nameof(ValheimStyle.Skin));
        // Clearing Skin makes reopening build it again under the new UseGameFont value.
        skin.SetValue(null, null);
        Plugin.UseGameFont.Value = false;
        try
        {
            host.Do("key Escape\nkey E");
            Assert.Equal("Arial", World.Control("Portal Selector").Font.name);
        }
        finally
        {
            // Cleared again so the next window builds the skin with the game fonts.
            skin.SetValue(null, null);
            Plugin.UseGameFont.Value = true;
        }
    }
}
