/*
 * Covers what portals do in play: hover text, where entering a portal puts the player, how tagged
 * portals route to the main portal under each ReturnToMain mode, ore restrictions, and when a
 * portal reports a target. Script lines place portals by prefab, x, z and an optional tag, and
 * Host.Portal(n) picks them in placement order. At reads the player's position after each enter.
 */
using PortalSelector;
using UnityEngine;
using Xunit;

public class PortalTests
{
    private static Vector3 At => Host.Player.transform.position;

    /// <summary>
    /// Matches the second portal placed in several tests, so a link set to it lands 40 m east of
    /// the origin.
    /// </summary>
    private static PortalInfo Home => new PortalInfo { Tag = "Home", Position = new Vector3(40f, 0f, 0f), Rotation = Quaternion.identity };

    // Job 12: the selector's hover text, and the extra line of a tagged portal routed to the main one.
    [Fact]
    public void HoverTextShowsTheLabelTheLinkAndTheRoute()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\nportal portal_wood 0 40 Mine\ngoto 1");
        // An untagged portal with no link shows Not connected along with both key hints.
        Assert.Equal("hover: Portal  [Not connected] | [E] Portal selector | [Alt + E] Set tag", host.Hover());
        PortalNetwork.SetLink(host.Portal(1), Home);
        Assert.StartsWith("hover: Portal  [→ Home] |", host.Hover());

        PortalNetwork.SetMain(host.Portal(2), true);
        host.Do("goto 2");
        Assert.StartsWith("hover: Main portal \"Home\"  [Not connected] | [E] Portal selector", host.Hover());
        host.Do("goto 3");
        // Mine has no partner with its tag but is routed to the main portal, so it shows Connected
        // plus a line naming the main portal's tag.
        Assert.Equal("hover: Portal Tag:\"Mine\"  [Connected] | [E] Set tag | → Main portal (Home)", host.Hover());
    }

    // Job 13: a linked selector portal takes the player to the link, exit distance forward and 1 m up.
    [Fact]
    public void EnteringALinkedPortalLandsInFrontOfTheLink()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\nportal portal_wood 0 40");
        // Turning the link target 90° about y points its forward along +x. The player then lands 1
        // m forward and 1 m up, at 41, 1, 0, facing 90°.
        host.Portal(2).GetComponent<ZNetView>().GetZDO().SetRotation(Quaternion.Euler(0f, 90f, 0f));
        host.Do("goto 1\nkey E\nclick Home\nclick Connect\nenter 1");
        Assert.Equal(41f, At.x, 3);
        Assert.Equal(1f, At.y, 3);
        Assert.Equal(0f, At.z, 3);
        Assert.Equal(90f, Host.Player.transform.rotation.eulerAngles.y, 1);

        // Portal 3 is untagged and unlinked, so entering it moves the player nowhere: the position
        // stays that of portal 3.
        host.Do("enter 3");
        Assert.Equal(new Vector3(0f, 0f, 40f), At);
    }

    // Job 13: where a tagged portal leads under each ReturnToMain mode.
    [Theory]
    [InlineData(ReturnToMainMode.Always, true, true)]
    [InlineData(ReturnToMainMode.UnpairedOnly, false, true)]
    [InlineData(ReturnToMainMode.Off, false, false)]
    public void TaggedPortalsLeadToTheMainPortalAsReturnToMainSays(ReturnToMainMode mode, bool paired, bool unpaired)
    {
        Host host = World.New();
        // Portals 2 and 3 share tag A as a pair, portal 4's tag B has no partner, and portal 1
        // becomes main.
        host.Do("portal portal_wood 0 0\nportal portal_wood 100 0 A\nportal portal_wood 200 0 A\nportal portal_wood 300 0 B");
        PortalNetwork.SetMain(host.Portal(1), true);
        Plugin.ReturnToMain.Value = mode;
        try
        {
            host.Do("enter 2");
            // Routed to main, the player lands at 0, 1, 1, which is 1 m forward along the
            // unrotated portal's z and 1 m up; otherwise the player lands at the partner, 200, 1,
            // 1.
            Assert.Equal(paired ? new Vector3(0f, 1f, 1f) : new Vector3(200f, 1f, 1f), At);
            host.Do("enter 4");
            // Without routing, B has no target: the player stays at 300, 0, 0 and TargetFound is
            // false.
            Assert.Equal(unpaired ? new Vector3(0f, 1f, 1f) : new Vector3(300f, 0f, 0f), At);
            Assert.Equal(unpaired, host.Portal(4).TargetFound());
        }
        finally { Plugin.ReturnToMain.Value = ReturnToMainMode.Always; }
    }

    // Job 13: ore stops the teleport unless the portal allows all items, TeleportAll is set,
    // or RespectTeleportRestrictions is off.
    [Fact]
    public void OreStopsTheTeleportUnlessAWayOutApplies()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\nportal portal_stone 0 40\ncarry CopperOre");
        PortalNetwork.SetLink(host.Portal(1), Home);
        PortalNetwork.SetLink(host.Portal(3), Home);
        // The wood portal refuses ore, a HUD message is printed, and the player stays at the
        // origin.
        Assert.Contains("[HUD] You can't teleport", host.Do("enter 1"));
        Assert.Equal(Vector3.zero, At);

        // The stone portal lets the ore through to Home's landing point.
        host.Do("enter 3");
        Assert.Equal(new Vector3(40f, 1f, 1f), At);
        Plugin.RespectTeleportRestrictions.Value = false;
        try
        {
            host.Do("enter 1");
            Assert.Equal(new Vector3(40f, 1f, 1f), At);
        }
        finally { Plugin.RespectTeleportRestrictions.Value = true; }
        // The TeleportAll global key also lets the ore through the wood portal.
        host.Do("globalkey TeleportAll\nenter 1");
        Assert.Equal(new Vector3(40f, 1f, 1f), At);
    }

    // Job 14: a target for a linked selector portal and a routed tagged one; a vanilla pair keeps its own.
    [Fact]
    public void TargetFoundForLinkedAndRoutedPortals()
    {
        Host host = World.New();
        host.Do("portal portal_wood 0 0\nportal portal_wood 40 0 Home\nportal portal_wood 80 0 Home\nportal portal_wood 0 40 Mine");
        // An unlinked selector portal and an unpaired tag have no target, while the Home pair find
        // each other.
        Assert.False(host.Portal(1).TargetFound());
        Assert.True(host.Portal(2).TargetFound());
        Assert.False(host.Portal(4).TargetFound());

        PortalNetwork.SetLink(host.Portal(1), Home);
        PortalNetwork.SetMain(host.Portal(1), true);
        // Once linked and made main, portal 1 reports a target.
        Assert.True(host.Portal(1).TargetFound());
        // Portal 4 (Mine) now routes to the main portal, so its effect is on.
        Assert.Contains("portal effect: on", host.Do("goto 4\nshow"));
    }
}
