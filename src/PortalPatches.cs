using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PortalSelector;

// ---------------------------------------------------------------------------
// Harmony patches
//   - register the global RPCs when the game starts
//   - intercept the activation of main / unnamed portals and open the selector
//   - report portals with a configured destination as "target found"
//   - redirect Teleport() to the configured destination
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
    /// <summary>
    /// Global RPCs are registered once Game.Start has run.
    /// </summary>
    private static void Postfix() => PortalNetwork.RegisterGlobalRpcs();
}

[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class PortalAwakePatch
{
    private static void Postfix(TeleportWorld __instance)
    {
        var nview = __instance.GetComponent<ZNetView>();
        // Registration needs a ZDO; views without one are skipped.
        if (nview != null && nview.GetZDO() != null)
            PortalNetwork.RegisterPortalRpcs(nview);
    }
}

/// <summary>LOCAL player activating a main or unnamed portal with plain E opens
/// the selector (after a ward access check). Hold or Alt+E keeps the vanilla
/// behavior (setting the tag), and all other portals behave like vanilla.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
internal static class PortalInteractPatch
{
    private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
    {
        var player = human as Player;
        // Remote players and non-player humanoids always take the vanilla path.
        if (player == null || player != Player.m_localPlayer) return true;
        bool main = PortalNetwork.IsMain(__instance);
        Plugin.Log.LogInfo($"Portal interact: tag='{PortalNetwork.GetTag(__instance)}' main={main} hold={hold} alt={alt}");
        // Non-short-circuit OR; either a hold or an Alt press leaves the call to vanilla so the
        // tag can still be edited.
        if (hold | alt) return true;
        if (!main && !PortalNetwork.IsUntagged(__instance)) return true;
        if (!PrivateArea.CheckAccess(__instance.transform.position))
        {
            Plugin.Log.LogInfo("No ward access, not opening the portal selector");
            // Reporting the interaction as handled while skipping vanilla keeps the tag dialog
            // from opening.
            __result = true;
            return false;
        }
        PortalSelectorUI.Open(__instance);
        __result = true;
        return false;
    }
}

/// <summary>Main and unnamed portals: label + link line, then the selector and
/// set-tag key hints replace the vanilla text. Tagged portals routed to the main
/// portal get a colored extra line about that route.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
internal static class PortalHoverTextPatch
{
    private const string MainColor = "#ffcc5c";

    private static void Postfix(TeleportWorld __instance, ref string __result)
    {
        bool main = PortalNetwork.IsMain(__instance);
        if (main || PortalNetwork.IsUntagged(__instance))
        {
            string tag = PortalNetwork.GetTag(__instance);
            string label = main
                ? $"<color={MainColor}>{Lang.T("main_portal")}</color>" + (string.IsNullOrEmpty(tag) ? "" : " \"" + PortalSelectorUI.SafeText(tag) + "\"")
                : Localization.instance.Localize("$piece_portal");

            string linkLine = PortalNetwork.TryGetLink(__instance, out var link)
                ? "<color=#7fe0ff>→ " + PortalSelectorUI.SafeText(PortalNetwork.DisplayTag(link.Tag)) + "</color>"
                : Localization.instance.Localize("$piece_portal_unconnected");

            __result = label + "  [" + linkLine + "]" + "\n" +
                       Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + Lang.T("hover_selector")
                     + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $piece_portal_settag");
        }
        else if (PortalNetwork.TryGetMainRoute(__instance, out var mainPortal))
        {
            __result += $"\n<color={MainColor}>" + Lang.T("hover_to_main", PortalSelectorUI.SafeText(PortalNetwork.DisplayTag(mainPortal.Tag))) + "</color>";
        }
    }
}

/// <summary>LOCAL player teleport: the main/unnamed portal uses the configured
/// destination, a tagged portal routed to the main portal goes there, everything
/// else (and every other player) teleports like vanilla.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class PortalTeleportPatch
{
    private static bool Prefix(TeleportWorld __instance, Player player)
    {
        if (player == null || player != Player.m_localPlayer) return true;
        Vector3 pos;
        Quaternion rot;
        if (PortalNetwork.IsSelectorPortal(__instance))
        {
            // A selector portal without a link falls back to vanilla teleport.
            if (!PortalNetwork.TryGetLink(__instance, out var link)) return true;
            pos = link.Position;
            rot = link.Rotation;
        }
        else if (PortalNetwork.TryGetMainRoute(__instance, out var main))
        {
            pos = main.Position;
            rot = main.Rotation;
        }
        else return true;

        if (Plugin.RespectTeleportRestrictions.Value && !CanTeleport(__instance, player))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            // Skipping vanilla here also blocks its own teleport, so only the message is shown.
            return false;
        }

        float exitDistance = Traverse.Create(__instance).Field("m_exitDistance").GetValue<float>();
        // A zero or negative exit distance falls back to one unit so the player never lands inside
        // the destination portal.
        if (exitDistance <= 0f) exitDistance = 1f;
        Vector3 forward = rot * Vector3.forward;
        // With pos (0,0,0), identity rotation and exitDistance 1, the spawn point is (0,1,1): one
        // unit ahead and one unit up.
        Vector3 spawnPosition = pos + forward * exitDistance + Vector3.up;
        player.TeleportTo(spawnPosition, rot, true);
        return false;
    }

    /// <summary>Item restriction check, unless the TeleportAll global key is set.</summary>
    private static bool CanTeleport(TeleportWorld portal, Player player)
    {
        var allowAll = Traverse.Create(portal).Field("m_allowAllItems");
        // A missing m_allowAllItems field counts as false, so the normal item rules apply.
        bool allow = allowAll.FieldExists() && allowAll.GetValue<bool>();
        if (player.IsTeleportable(allow)) return true;
        // The TeleportAll global key is only consulted when the item check fails.
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("TeleportAll");
    }
}

/// <summary>Vanilla TargetFound/HaveTarget only knows paired portals. Selector
/// portals report a target when a link is set, tagged portals when they are
/// routed to the main portal.</summary>
[HarmonyPatch]
internal static class PortalTargetFoundPatch
{
    /// <summary>
    /// Both method names are accepted so the patch binds to whichever the game declares, as long as
    /// it takes no parameters and returns bool.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(TeleportWorld))
            .Where(m => (m.Name == "TargetFound" || m.Name == "HaveTarget")
                        && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0);

    /// <summary>
    /// With no matching method the patch class is skipped instead of failing on an empty target
    /// list.
    /// </summary>
    private static bool Prepare() => TargetMethods().Any();

    private static void Postfix(TeleportWorld __instance, ref bool __result)
    {
        // A vanilla target is kept as it is.
        if (__result) return;
        // Selector portals count as having a target only with a link; tagged portals only with a
        // main route.
        __result = PortalNetwork.IsSelectorPortal(__instance)
            ? PortalNetwork.TryGetLink(__instance, out _)
            : PortalNetwork.TryGetMainRoute(__instance, out _);
    }
}

/// <summary>Our panel must own the keyboard: TakeInput of the player controller
/// and the player reports false while the selector is open.</summary>
[HarmonyPatch]
internal static class BlockTakeInputPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => new[] { typeof(PlayerController), typeof(Player) }.SelectMany(AccessTools.GetDeclaredMethods)
            .Where(m => m.Name == "TakeInput" && m.ReturnType == typeof(bool));

    /// <summary>
    /// With no TakeInput on either type the patch class is skipped.
    /// </summary>
    private static bool Prepare() => TargetMethods().Any();

    private static void Postfix(ref bool __result)
    {
        if (PortalSelectorUI.IsOpen) __result = false;
    }
}

/// <summary>Menu, InventoryGui and Minimap keep reacting to keys in their Update
/// while our selector is open, so their Update is skipped meanwhile.</summary>
[HarmonyPatch]
internal static class BlockGuiUpdatePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => new[] { typeof(Menu), typeof(InventoryGui), typeof(Minimap) }
            .Select(t => AccessTools.DeclaredMethod(t, "Update"))
            .Where(m => m != null);

    private static bool Prepare() => TargetMethods().Any();

    /// <summary>
    /// Returning false skips the whole Update of these GUIs while the selector is open.
    /// </summary>
    private static bool Prefix() => !PortalSelectorUI.IsOpen;
}

/// <summary>GameCamera.UpdateMouseCapture sets the cursor state, so our unlocked,
/// visible cursor must be written after it while the selector is open.</summary>
[HarmonyPatch]
internal static class MouseCapturePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(GameCamera))
            .Where(m => m.Name == "UpdateMouseCapture");

    private static bool Prepare() => TargetMethods().Any();

    private static void Postfix()
    {
        // Running as a postfix, these writes override the cursor state UpdateMouseCapture just
        // set.
        if (!PortalSelectorUI.IsOpen) return;
        UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
        UnityEngine.Cursor.visible = true;
    }
}
