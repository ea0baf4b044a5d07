/*
 * Checks plugin startup: World.New builds a host after World has written a cfg file, and the test
 * reads back the bound settings, the cfg as BepInEx rewrote it, the selector UI object and the
 * Harmony patches. The second test places a portal, checks that the RPC registration message is
 * printed, and checks that link and main-portal state round-trip through the portal's ZDO.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PortalSelector;
using UnityEngine;
using Xunit;

public class LoadTests
{
    // Job 1: BepInEx loads the plugin; its settings come from the cfg file over the defaults.
    [Fact]
    public void PluginBindsSettingsCreatesTheSelectorAndPatches()
    {
        World.New();

        // This value comes from the cfg file World writes, which lists only the wood and stone
        // portals.
        Assert.Equal("portal_wood,portal_stone", Plugin.PortalPrefabs.Value);
        Assert.Equal(ReturnToMainMode.Always, Plugin.ReturnToMain.Value);
        Assert.True(Plugin.UseGameMap.Value);
        string cfg = File.ReadAllText(World.ConfigPath);
        // Setting lines are the lines that are not comments and contain " = ". Eight of them shows
        // BepInEx added the remaining settings after the single PortalPrefabs line World wrote.
        Assert.Equal(8, cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("ShowMapLabels = true", cfg);
        Assert.NotNull(PortalSelectorUI.Instance);
        Assert.Equal("PortalSelector_UI", PortalSelectorUI.Instance.gameObject.name);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(TeleportWorld) && m.Name == "Interact");
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(GameCamera));
    }

    // Job 2: Game.Start registers the routed calls; a portal's Awake its owner calls.
    [Fact]
    public void GameStartAndPortalAwakeRegisterTheirCalls()
    {
        Host host = World.New(out string printed);
        host.Do("portal portal_wood 0 0");
        TeleportWorld portal = host.Portal(1);

        Assert.Contains("Portal RPCs registered", printed);
        PortalNetwork.SetLink(portal, new PortalInfo { Tag = "Far", Position = new Vector3(10f, 0f, 0f) });
        Assert.True(PortalNetwork.TryGetLink(portal, out PortalLink link));
        Assert.Equal("Far", link.Tag);
        PortalNetwork.SetMain(portal, true);
        // SetMain stores a positive stamp under this ZDO key; SelectorTests shows that the newest
        // stamp decides which portal is main.
        Assert.True(portal.GetComponent<ZNetView>().GetZDO().GetLong("PortalSelector_MainStamp") > 0);
    }
}
