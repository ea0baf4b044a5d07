/*
 * Tests that build a world with World.New and drive it through Host.Do command scripts. They check
 * what the selector window's buttons do, which values end up in the portal ZDOs, and which HUD
 * lines and screen text come out.
 */
using System;
using PortalSelector;
using UnityEngine;
using Xunit;

public class ActionTests
{
    /// <summary>
    /// The ZDO key holding a portal's main-portal stamp. The tests expect it to be positive while
    /// the portal is main and negative on the old portal once another one becomes main.
    /// </summary>
    private const string Stamp = "PortalSelector_MainStamp";

    /// <summary>
    /// Portal n counts the host's portals in the order the script created them, starting at 1; the
    /// helper returns that portal's ZNetView data.
    /// </summary>
    private static ZDO Zdo(Host host, int n) => host.Portal(n).GetComponent<ZNetView>().GetZDO();

    // Job 7: Connect (only with a selection) writes the link into the portal's ZDO and closes.
    [Fact]
    public void ConnectWritesTheLinkAndCloses()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\nportal portal_wood 0 40\ngoto 1\nkey E");
        // Nothing in the list is selected yet, so Connect starts disabled.
        Assert.False(World.Control("Connect").Enabled);

        string printed = host.Do("click Home\nclick Connect");
        Assert.Contains("[HUD] Connected to 'Home'", printed);
        Assert.False(PortalSelectorUI.IsOpen);
        Assert.Equal("Home", Zdo(host, 1).GetString("PortalSelector_LinkTag"));
        Assert.Equal(new Vector3(40f, 0f, 0f), Zdo(host, 1).GetVec3("PortalSelector_LinkPos", Vector3.zero));

        // Portal 3 has no tag. Once it is main, the link stored for it is the "\x01main" marker
        // rather than an empty tag, and the HUD shows it as 'Main portal'.
        PortalNetwork.SetMain(host.Portal(3), true);
        Assert.Contains("Connected to 'Main portal'", host.Do("key E\nclick Main portal\nclick Connect"));
        Assert.Equal("\x01main", Zdo(host, 1).GetString("PortalSelector_LinkTag"));
    }

    // Job 8: Disconnect only while linked.
    [Fact]
    public void DisconnectIsEnabledOnlyWhileLinked()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\ngoto 1\nkey E");
        Assert.False(World.Control("Disconnect").Enabled);

        host.Do("click Home\nclick Connect\nkey E");
        Assert.Contains("[HUD] Portal link removed", host.Do("click Disconnect"));
        Assert.False(PortalNetwork.TryGetLink(host.Portal(1), out _));
        Assert.False(World.Control("Disconnect").Enabled);
    }

    // Job 9: set, switch and unset the main portal.
    [Fact]
    public void SetAsMainStampsTellsTheServerAndSwitchesCleanly()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 4 0\ngoto 1\nkey E");
        string printed = host.Do("click Set as main");
        Assert.Contains("Main portal set", printed);
        Assert.Contains("[HUD] This is now the main portal.", printed);
        Assert.Contains("Main Portal", World.Screen);
        Assert.True(Zdo(host, 1).GetLong(Stamp) > 0);

        host.Do("key Escape\ngoto 2\nkey E\nclick Set as main");
        Assert.True(Zdo(host, 1).GetLong(Stamp) < 0);
        Assert.False(PortalNetwork.IsMain(host.Portal(1)));
        Assert.True(PortalNetwork.IsMain(host.Portal(2)));

        Assert.Contains("[HUD] Main portal unset", host.Do("click Unset main"));
        Assert.Null(PortalNetwork.MainPortal);
        Assert.Contains("Portal Selector", World.Screen);
    }

    // Job 9: clients ask again every 20 s; the server rescans when its scan is over 30 s old.
    [Fact]
    public void TheMainPortalIsAskedForAgainAndRescanned()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 10 0 B");
        // The stamp is written straight into the ZDO, so the server is never told. Only a later
        // ask and rescan can find it: none is expected by 25 s of game time, and one is expected
        // by 45 s.
        Zdo(host, 2).Set(Stamp, DateTime.UtcNow.Ticks);
        host.Do("wait 25");
        Assert.Null(PortalNetwork.MainPortal);
        host.Do("wait 20");
        Assert.Equal("B", PortalNetwork.MainPortal?.Tag);
    }

    // Job 10: Edit tag hands over to the game's tag dialog.
    [Fact]
    public void EditTagClosesAndOpensTheTagDialog()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\ngoto 1\nkey E\nclick Edit tag");
        Assert.False(PortalSelectorUI.IsOpen);
        // The portal's Interact asks TextInput for a tag of at most 10 characters.
        Assert.Equal(10, TextInput.instance.m_charLimit);
        host.Do("answer Harbour Town");
        // OnEnter keeps the first m_charLimit characters, so the 12-character "Harbour Town"
        // becomes "Harbour To".
        Assert.Equal("Harbour To", host.Portal(1).GetText());
    }

    // Job 11: every way of closing the window.
    [Fact]
    public void XCloseEscapeWalkingAwayAndDyingClose()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 0 30\ngoto 2\nkey E");
        // The portal is broken while the window is open: its game map goes too.
        UnityEngine.Object.Destroy(host.Portal(2).gameObject);
        // One frame (0.1 s) lets the destroyed portal's removal take effect before the game map is
        // checked.
        host.Do("wait 0.1");
        Assert.False(GameMapView.Active);
        foreach (string way in new[] { "click X", "click Close", "key Escape", "walk 0 11", "die" })
        {
            // Each round reopens the window from portal 1 and takes a short walk that must leave
            // it open. This way every closing method starts from the same open state.
            host.Do("goto 1\nkey E\nwalk 0 7");
            Assert.True(PortalSelectorUI.IsOpen);
            host.Do(way);
            Assert.False(PortalSelectorUI.IsOpen, way);
        }
    }

    [Fact]
    public void AnErrorWhileDrawingIsLoggedAndCloses()
    {
        Host host = World.New();
        // Ensure builds the shared static styles first, so there is a real Title to save. Setting
        // Title to null makes drawing fail, and the finally block puts it back because later tests
        // use the same statics.
        ValheimStyle.Ensure();
        GUIStyle title = ValheimStyle.Title;
        ValheimStyle.Title = null;
        try
        {
            string printed = host.Do("portal portal_wood 0 0\ngoto 1\nkey E");
            Assert.Contains("Error while drawing the portal selector", printed);
            Assert.False(PortalSelectorUI.IsOpen);
        }
        finally { ValheimStyle.Title = title; }
    }

    /// <summary>
    /// An empty tag and the second sample tag both become the neutral marker, while an ordinary tag
    /// is kept as it is. DisplayTag must give the same text for a tag and for its link form.
    /// </summary>
    [Theory]
    [InlineData("", "\x01main", "Main portal")]
    [InlineData("메인 포탈", "\x01main", "Main portal")]
    [InlineData("Home", "Home", "Home")]
    public void LinksToUnnamedMainPortalsUseTheNeutralMarker(string tag, string link, string shown)
    {
        Assert.Equal(link, PortalNetwork.LinkTag(tag));
        Assert.Equal(shown, PortalNetwork.DisplayTag(tag));
        Assert.Equal(shown, PortalNetwork.DisplayTag(link));
    }
}
