/*
 * Tests the selector window. It covers which portals open it on E, how the server scan builds,
 * sorts and marks the list, search and Refresh, a server that never answers, and how main stamps
 * decide the main portal. Scan subscribes to PortalListReceived, requests the list and
 * unsubscribes again. It therefore only sees an answer that arrives during the request call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PortalSelector;
using Xunit;

public class SelectorTests
{
    // Job 3: E at an unnamed or the main portal opens the window; the rest stays vanilla.
    [Fact]
    public void EOpensTheSelectorOnlyAtUnnamedAndMainPortals()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 30 0 Home\ngoto 1\nkey E");
        Assert.Contains("Portal Selector", World.Screen);

        // Once portal 1 is main, Alt+E opens the tag prompt instead of the window, and holding E
        // does not open it.
        host.Do("click Set as main\nkey Escape\nkey E alt");
        Assert.False(PortalSelectorUI.IsOpen);
        Assert.True(TextInput.IsVisible());
        host.Do("answer \nkey E hold");
        Assert.False(PortalSelectorUI.IsOpen);
        host.Do("key E");
        Assert.Contains("Main Portal", World.Screen);

        host.Do("key Escape\ngoto 2\nkey E");
        Assert.False(PortalSelectorUI.IsOpen);
        // A tagged portal that is not main keeps the game's own tag dialog.
        Assert.Equal("$piece_portal_tag", TextInput.instance.m_topic);

        // The answer tags portal 2. The ward over portal 1 then makes E refuse there with a
        // printed message.
        string printed = host.Do("answer Home\nward 0 0 5\ngoto 1\nkey E");
        Assert.False(PortalSelectorUI.IsOpen);
        Assert.Contains("No ward access", printed);
    }

    // Job 4: the server's scan, without the portal in use or prefabs outside PortalPrefabs.
    [Fact]
    public void TheListIsSortedNumberedMarkedAndSelectsTheLink()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 0 300 Home\nportal portal_stone 0 2500 alpha\n" +
                "portal portal_wood 0 -100 Home\nportal portal 0 50 Ruins\nportal portal_wood 0 20 Zed");
        PortalNetwork.SetMain(host.Portal(6), true);
        host.Do("goto 1\nkey E\nclick Home #2\nclick Connect\nkey E");

        // Tags sort ignoring case (alpha before Home before Zed). Duplicates get #1 and #2, the
        // main portal is marked, and each label is followed by its distance. Portal 1 and the
        // plain portal prefab (Ruins) are absent.
        Assert.Equal(new[] { "alpha", "2.5km", "Home #1", "102m", "Home #2", "298m", "[Main] Zed", "18m" }, World.List);
        // Reopening preselects the portal that was connected.
        Assert.Contains(World.Screen, s => s.StartsWith("Selected") && s.Contains("Home #2"));
    }

    // Job 5: search by tag, ignoring case; Refresh asks the server again.
    [Fact]
    public void SearchFiltersByTagAndRefreshAsksAgain()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\ngoto 1\nkey E");
        Assert.Contains("No tagged portals yet.", World.Screen);

        host.Do("portal portal_wood 20 0 Home\nportal portal_wood 0 20 Mine");
        // Portals placed while the window is open appear only after Refresh requests again; the
        // count of 2 shows in the search field.
        Assert.Contains("Portal list requested", host.Do("click Refresh"));
        Assert.Contains("Search tags…  (2)", World.Screen);

        // Search ignores case: HO finds Home but not Mine, and adding x leaves no match.
        host.Do("click Search tags…  (2)\ntype HO");
        Assert.Contains("Home", World.Screen);
        Assert.DoesNotContain("Mine", World.Screen);
        host.Do("type x");
        Assert.Contains("No matching portals.", World.Screen);
    }

    // Job 5: a server without the mod never answers.
    [Fact]
    public void WithoutTheModOnTheServerTheListSaysSoAfterFiveSeconds()
    {
        // With client: true the list request gets no answer.
        Host host = World.New(client: true);
        host.Do("portal portal_wood 0 0\nportal portal_wood 20 0 Home\ngoto 1\nkey E");
        Assert.Contains("Loading portals…", World.Screen);
        Assert.Contains("Search tags…", World.Screen);

        // Six seconds passes the five-second limit.
        host.Do("wait 6");
        Assert.Contains(World.Screen, s => s.StartsWith("The server is not responding."));
    }

    // The newest stamp decides: positive makes a main portal, negative leaves none.
    [Fact]
    public void TheNewestStampDecidesTheMainPortal()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 10 0 A\nportal portal_wood 20 0");
        ZDO Zdo(int n) => host.Portal(n).GetComponent<ZNetView>().GetZDO();

        // Portal 3 has the newer stamp and becomes main. The untagged portal 1 is absent, while
        // the untagged portal 3 is listed as main.
        Zdo(2).Set("PortalSelector_MainStamp", 100L);
        Zdo(3).Set("PortalSelector_MainStamp", 200L);
        List<PortalInfo> list = Scan();
        Assert.Equal(new[] { "A", "" }, list.Select(p => p.Tag));
        Assert.Equal(Zdo(3).m_uid, list.Single(p => p.IsMain).Id);

        // The stamp 300 is newer than 200, and its negative sign leaves no main portal, so
        // untagged portal 3 drops out.
        Zdo(2).Set("PortalSelector_MainStamp", -300L);
        Assert.Equal(new[] { "A" }, Scan().Select(p => p.Tag));
        Assert.DoesNotContain(Scan(), p => p.IsMain);
    }

    /// <summary>
    /// Returns null when no answer arrives before RequestPortalList returns.
    /// </summary>
    private static List<PortalInfo> Scan()
    {
        List<PortalInfo> received = null;
        Action<List<PortalInfo>> take = list => received = list;
        PortalNetwork.PortalListReceived += take;
        PortalNetwork.RequestPortalList();
        PortalNetwork.PortalListReceived -= take;
        return received;
    }
}
