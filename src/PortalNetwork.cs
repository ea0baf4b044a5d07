using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalSelector;

// ---------------------------------------------------------------------------
// RPC / ZDO protocol
//
//   Global : RequestList/PortalList, RequestMain/AnnounceMain/MainInfo (routed)
//   Per    : SetLink/SetMainStamp (ZNetView.Register, applied by the owner)
//
// Tags live in TeleportWorld's own ZDO and are persisted by the vanilla DB.
// The link target and the main-portal stamp (PortalSelector_MainStamp) are
// extra fields on the same ZDO; the server treats the portal with the newest
// positive stamp as the main portal.
// ---------------------------------------------------------------------------

internal static class PortalNetwork
{
    private static readonly int KeyTag = ZDOVars.s_tag;
    private const string RpcRequestList = "PortalSelector_RequestList";
    private const string RpcPortalList = "PortalSelector_PortalList";
    private const string RpcRequestMain = "PortalSelector_RequestMain";
    private const string RpcAnnounceMain = "PortalSelector_AnnounceMain";
    private const string RpcMainInfo = "PortalSelector_MainInfo";
    private const string RpcSetLink = "PortalSelector_SetLink";
    private const string RpcSetMainStamp = "PortalSelector_SetMainStamp";

    private const string KeyLinkTag = "PortalSelector_LinkTag";
    private const string KeyLinkPos = "PortalSelector_LinkPos";
    private const string KeyLinkRot = "PortalSelector_LinkRot";
    private const string KeyMainStamp = "PortalSelector_MainStamp";

    private const float ServerMainCacheSeconds = 30f;
    private const float ClientMainRefreshSeconds = 20f;

    /// <summary>Fires on the client when the portal list is refreshed.</summary>
    public static event Action<List<PortalInfo>> PortalListReceived;

    private static bool _mainKnown;
    private static float _serverMainTime = -1000f;
    private static PortalInfo? _serverMain;
    private static float _nextMainRequest;
    private static bool _hadPlayer;

    /// <summary>Client view of the main portal (null when none is designated).</summary>
    public static PortalInfo? MainPortal { get; private set; }

    public static void RegisterGlobalRpcs()
    {
        ZRoutedRpc.instance.Register<ZPackage>(RpcRequestList, OnRequestList);
        ZRoutedRpc.instance.Register<ZPackage>(RpcPortalList, OnPortalList);
        ZRoutedRpc.instance.Register<ZPackage>(RpcRequestMain, OnRequestMain);
        ZRoutedRpc.instance.Register<ZPackage>(RpcAnnounceMain, OnAnnounceMain);
        ZRoutedRpc.instance.Register<ZPackage>(RpcMainInfo, OnMainInfo);

        MainPortal = null;
        _mainKnown = false;
        _serverMain = null;
        _serverMainTime = -1000f;
        _hadPlayer = false;
        Plugin.Log.LogInfo("Portal RPCs registered");
    }

    public static void RegisterPortalRpcs(ZNetView nview)
    {
        nview.Register<ZPackage>(RpcSetLink, (_, pkg) => OnSetLink(nview, pkg));
        nview.Register<long>(RpcSetMainStamp, (_, stamp) => OnSetMainStamp(nview, stamp));
    }

    /// <summary>Client, called every frame: asks for the main portal as soon as a
    /// player exists (also after death respawn) and refreshes it every 20 seconds.
    /// MainPortal is only overwritten by the response.</summary>
    public static void Tick()
    {
        if (Player.m_localPlayer == null || ZRoutedRpc.instance == null)
        {
            _hadPlayer = false;
            return;
        }
        if (_hadPlayer && Time.unscaledTime < _nextMainRequest) return;
        _hadPlayer = true;
        _nextMainRequest = Time.unscaledTime + ClientMainRefreshSeconds;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRequestMain, new ZPackage());
    }

    public static void RequestPortalList()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRequestList, new ZPackage());
    }

    private static void OnRequestList(long sender, ZPackage _)
    {
        if (!IsServer()) return;
        var list = ScanPortals();
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (var p in list) WritePortal(pkg, p);
        Plugin.Log.LogInfo($"Portal list requested by {sender} -> sending {list.Count} portals");
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPortalList, pkg);
    }

    private static void OnPortalList(long sender, ZPackage pkg)
    {
        var list = new List<PortalInfo>();
        PortalInfo? main = null;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var p = ReadPortal(pkg);
            list.Add(p);
            if (p.IsMain) main = p;
        }
        SetClientMain(main);
        Plugin.Log.LogInfo($"Portal list received: {list.Count}, main: {(main.HasValue ? DisplayTag(main.Value.Tag) : "none")}");
        PortalListReceived?.Invoke(list);
    }

    // -- server side ----------------------------------------------------
    private static readonly List<ZDO> TempZdos = new();

    private static List<PortalInfo> ScanPortals()
    {
        var result = new List<PortalInfo>();
        var seen = new HashSet<ZDOID>();
        int mainIndex = -1;
        long bestStamp = 0;

        foreach (string raw in Plugin.PortalPrefabs.Value.Split(','))
        {
            string prefab = raw.Trim();
            if (prefab.Length == 0) continue;
            TempZdos.Clear();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, TempZdos, ref index))
            {
                // iterate until the end
            }
            foreach (var zdo in TempZdos)
            {
                if (!seen.Add(zdo.m_uid)) continue;
                string tag = zdo.GetString(KeyTag, "");
                var stamp = zdo.GetLong(KeyMainStamp, 0L);
                if (stamp != 0 && Math.Abs(stamp) > bestStamp)
                {
                    bestStamp = Math.Abs(stamp);
                    mainIndex = stamp > 0 ? result.Count : -1;
                }
                if (string.IsNullOrEmpty(tag) && stamp <= 0) continue;
                result.Add(new PortalInfo
                {
                    Id = zdo.m_uid,
                    Tag = tag,
                    Prefab = prefab,
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation()
                });
            }
        }
        TempZdos.Clear();

        PortalInfo? main = null;
        if (mainIndex >= 0)
        {
            var p = result[mainIndex];
            p.IsMain = true;
            result[mainIndex] = p;
            main = p;
        }
        result.RemoveAll(p => !p.IsMain && string.IsNullOrEmpty(p.Tag));
        _serverMain = main;
        _serverMainTime = Time.realtimeSinceStartup;
        return result;
    }

    private static void OnRequestMain(long sender, ZPackage _)
    {
        if (!IsServer()) return;
        if (Time.realtimeSinceStartup - _serverMainTime > ServerMainCacheSeconds) ScanPortals();
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcMainInfo, MainPackage(_serverMain));
    }

    private static void OnAnnounceMain(long sender, ZPackage pkg)
    {
        if (!IsServer()) return;
        bool isMain = pkg.ReadBool();
        var info = ReadPortal(pkg);
        if (isMain)
        {
            info.IsMain = true;
            _serverMain = info;
        }
        else if (_serverMain.HasValue && _serverMain.Value.Id == info.Id)
        {
            _serverMain = null;
        }
        _serverMainTime = Time.realtimeSinceStartup;
        Plugin.Log.LogInfo(
            $"Main portal {(isMain ? "set" : "unset")}: {DisplayTag(info.Tag)} ({info.Position})");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcMainInfo, MainPackage(_serverMain));
    }

    private static void OnMainInfo(long sender, ZPackage pkg)
    {
        PortalInfo? main = pkg.ReadBool() ? ReadPortal(pkg) : null;
        SetClientMain(main);
    }

    /// <summary>Updates the client view and logs only when it actually changed
    /// (so the periodic refresh stays silent).</summary>
    private static void SetClientMain(PortalInfo? main)
    {
        bool changed = !_mainKnown
            || MainPortal.HasValue != main.HasValue
            || (main.HasValue && MainPortal.Value.Id != main.Value.Id);
        MainPortal = main;
        _mainKnown = true;
        if (changed)
            Plugin.Log.LogInfo("Main portal: " + (main.HasValue
                ? $"{DisplayTag(main.Value.Tag)} ({main.Value.Position})" : "none"));
    }

    /// <summary>Local player sets/unsets the main portal. The portal's own ZDO
    /// gets a timestamp stamp (PortalSelector_MainStamp) via an owner RPC:
    /// positive when it becomes the main portal, negative when it is unset.
    /// ScanPortals picks the newest stamp, so switching works even while the
    /// old main is unloaded. The server and all clients are informed through
    /// AnnounceMain.</summary>
    public static void SetMain(TeleportWorld portal, bool makeMain)
    {
        var nview = portal.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        var zdo = nview.GetZDO();

        // When the old main is loaded, give it a negative stamp just older than
        // ours so it no longer counts as the main portal.
        long now = DateTime.UtcNow.Ticks;
        nview.InvokeRPC(RpcSetMainStamp, makeMain ? now : -now);
        if (makeMain && MainPortal is { } old && old.Id != zdo.m_uid)
            ClearStampIfLoaded(old.Id, now);

        var info = FromPortal(portal, zdo, makeMain);
        var pkg = new ZPackage();
        pkg.Write(makeMain);
        WritePortal(pkg, info);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcAnnounceMain, pkg);
        if (makeMain) SetClientMain(info);
        else if (MainPortal.HasValue && MainPortal.Value.Id == zdo.m_uid) SetClientMain(null);
    }

    /// <summary>Negative stamp -(now - 1) on a LOADED portal (owner-applied), so
    /// the newly designated main portal's stamp (+now) is the newest.</summary>
    private static void ClearStampIfLoaded(ZDOID id, long now)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        var nview = zdo != null && ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(zdo) : null;
        if (nview != null && nview.IsValid())
            nview.InvokeRPC(RpcSetMainStamp, -(now - 1));
    }

    private static void OnSetMainStamp(ZNetView nview, long stamp)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        nview.GetZDO().Set(KeyMainStamp, stamp);
    }

    /// <summary>Main designation of any portal: the client view once known,
    /// otherwise read from the portal's own ZDO stamp.</summary>
    public static bool IsMain(TeleportWorld portal)
    {
        var zdo = GetZdo(portal);
        if (zdo == null) return false;
        if (_mainKnown) return MainPortal.HasValue && MainPortal.Value.Id == zdo.m_uid;
        return zdo.GetLong(KeyMainStamp, 0L) > 0;
    }

    /// <summary>Selector behavior applies to the main portal AND to unnamed
    /// portals.</summary>
    public static bool IsSelectorPortal(TeleportWorld portal)
        => IsMain(portal) || IsUntagged(portal);

    /// <summary>A tagged portal routed to the main portal (see setting
    /// ReturnToMain).</summary>
    public static bool TryGetMainRoute(TeleportWorld portal, out PortalInfo main)
    {
        main = default;
        if (Plugin.ReturnToMain.Value == ReturnToMainMode.Off || MainPortal == null) return false;
        var zdo = GetZdo(portal);
        if (zdo == null || string.IsNullOrEmpty(zdo.GetString(KeyTag, ""))
            || IsMain(portal)) return false;
        if (Plugin.ReturnToMain.Value == ReturnToMainMode.UnpairedOnly
            && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) return false;
        main = MainPortal.Value;
        return true;
    }

    public static string GetTag(TeleportWorld portal) => GetZdo(portal)?.GetString(KeyTag, "");

    public static bool IsUntagged(TeleportWorld portal)
        => GetZdo(portal) is { } zdo && string.IsNullOrEmpty(zdo.GetString(KeyTag, ""));

    // -- who points where -----------------------------------------------
    /// <summary>Current destination of a portal as the client sees it; false
    /// when none is set.</summary>
    public static bool TryGetLink(TeleportWorld portal, out PortalLink link)
    {
        link = default;
        var zdo = GetZdo(portal);
        if (zdo == null) return false;
        string tag = zdo.GetString(KeyLinkTag, "");
        if (string.IsNullOrEmpty(tag)) return false;
        link = new PortalLink
        {
            Tag = tag,
            Position = zdo.GetVec3(KeyLinkPos, Vector3.zero),
            Rotation = zdo.GetQuaternion(KeyLinkRot, Quaternion.identity)
        };
        return true;
    }

    /// <summary>Owner RPC - the link fields are written by the ZDO owner.</summary>
    public static void SetLink(TeleportWorld portal, PortalInfo? target)
    {
        var nview = portal.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(target.HasValue ? LinkTag(target.Value.Tag) : "");
        pkg.Write(target.HasValue ? target.Value.Position : Vector3.zero);
        pkg.Write(target.HasValue ? target.Value.Rotation : Quaternion.identity);
        nview.InvokeRPC(RpcSetLink, pkg);
    }

    private static void OnSetLink(ZNetView nview, ZPackage pkg)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        var zdo = nview.GetZDO();
        zdo.Set(KeyLinkTag, pkg.ReadString());
        zdo.Set(KeyLinkPos, pkg.ReadVector3());
        zdo.Set(KeyLinkRot, pkg.ReadQuaternion());
    }

    // -- the "main" label -------------------------------------------------
    // A link into an unnamed main portal (or one stored with the old Korean
    // label) uses a language-neutral marker and is shown as "Main portal".
    private const string MainLinkMarker = "\x01main";
    private const string LegacyMainLinkText = "메인 포탈";

    public static string DisplayTag(string tag)
        => string.IsNullOrEmpty(tag) || tag == MainLinkMarker || tag == LegacyMainLinkText
            ? Lang.T("main_portal") : tag;

    /// <summary>Tag value for an outgoing link. An empty name or the old Korean
    /// label becomes the language-neutral marker.</summary>
    public static string LinkTag(string tag)
        => string.IsNullOrEmpty(tag) || tag == LegacyMainLinkText ? MainLinkMarker : tag;

    // -- helpers --------------------------------------------------------
    private static bool IsServer()
        => ZNet.instance != null && ZNet.instance.IsServer();

    private static PortalInfo FromPortal(TeleportWorld portal, ZDO zdo, bool isMain)
        => new()
        {
            Id = zdo.m_uid,
            Tag = zdo.GetString(KeyTag, ""),
            Prefab = portal.gameObject.name.Replace("(Clone)", "").Trim(),
            Position = zdo.GetPosition(),
            Rotation = zdo.GetRotation(),
            IsMain = isMain
        };

    private static ZPackage MainPackage(PortalInfo? main)
    {
        var pkg = new ZPackage();
        pkg.Write(main.HasValue);
        if (main.HasValue) WritePortal(pkg, main.Value);
        return pkg;
    }

    private static void WritePortal(ZPackage pkg, PortalInfo p)
    {
        pkg.Write(p.Id);
        pkg.Write(p.Tag ?? "");
        pkg.Write(p.Prefab ?? "");
        pkg.Write(p.Position);
        pkg.Write(p.Rotation);
        pkg.Write(p.IsMain);
    }

    private static PortalInfo ReadPortal(ZPackage pkg) => new()
    {
        Id = pkg.ReadZDOID(),
        Tag = pkg.ReadString(),
        Prefab = pkg.ReadString(),
        Position = pkg.ReadVector3(),
        Rotation = pkg.ReadQuaternion(),
        IsMain = pkg.ReadBool()
    };

    private static ZDO GetZdo(TeleportWorld portal)
    {
        if (portal == null) return null;
        var nview = portal.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }
}

/// <summary>A portal as the server reports it (the list and the main portal).</summary>
internal struct PortalInfo
{
    public ZDOID Id;
    public string Tag;
    public string Prefab;
    public Vector3 Position;
    public Quaternion Rotation;
    public bool IsMain;
}

/// <summary>Where a selector portal leads, as stored in its ZDO.</summary>
internal struct PortalLink
{
    public string Tag;
    public Vector3 Position;
    public Quaternion Rotation;
}
