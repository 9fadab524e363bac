using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using WelteNia;
using WelteNia.Localization;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using RVRepairVan.Persistence;

namespace RVRepairVan.Base;

/// <summary>
/// Takes the repaired RV out on a vehicle chassis and back home. The RV's model is hung on a
/// freshly spawned chassis, which is driven as the game drives any vehicle; the away pose is
/// kept in the save, so a loaded save puts the RV back where it was left. Only the host (or an
/// offline game) brings the RV out or home; a joiner asks it.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvMobile
{
    /// <summary>The game vehicle the RV rides on.</summary>
    internal const string ChassisCode = "veeper";

    private static LandVehicle? _chassis;
    private static Transform? _homeParent;
    private static Vector3 _homePos;
    private static Quaternion _homeRot = Quaternion.identity;
    private static bool _homeKnown;
    private static bool _spawning;
    private static bool _pendingEnter;
    private static bool _driving;
    private static bool _built;
    private static bool _restored;
    /// <summary>On a joiner: the network id of the vehicle that the host named as the chassis; -1 when home.</summary>
    private static int _hostChassis = -1;
    private static InteractableObject? _wheel;
    private static Transform? _boxModel;
    private static Bounds _box;

    private static bool Host => !NetworkBus.Online || NetworkBus.IsServer;

    internal static LandVehicle? Chassis => _chassis;
    internal static int ChassisId => _chassis != null ? _chassis.NetworkObject.ObjectId : -1;
    internal static bool Driving => _chassis != null && _chassis.LocalPlayerIsDriver;
    internal static bool Away => _chassis != null;

    /// <summary>The model's tilt on the chassis, as seen from the chassis; identity at home.</summary>
    internal static Quaternion AwayRotation
    {
        get
        {
            Transform? model = RVManager.Model;
            if (_chassis == null || model == null) return Quaternion.identity;
            return Quaternion.Inverse(_chassis.transform.rotation) * model.rotation;
        }
    }

    /// <summary>The layer the game's interaction ray looks at.</summary>
    internal static int InteractionLayer()
    {
        int layer = LayerMask.NameToLayer("Interaction");
        return layer >= 0 ? layer : 0;
    }

    /// <summary>A renderer's box in the model's own space, from its mesh where it has one.</summary>
    internal static bool ModelBox(Renderer r, Transform model, out Bounds box)
    {
        box = default;
        if (r == null || model == null) return false;
        MeshFilter mf = r.GetComponent<MeshFilter>();
        bool fromMesh = mf != null && mf.sharedMesh != null && !r.isPartOfStaticBatch;
        Bounds src = fromMesh ? mf!.sharedMesh.bounds : r.bounds;
        if (src.size == Vector3.zero) return false;
        for (int i = 0; i < 8; i++)
        {
            Vector3 c = new((i & 1) == 0 ? src.min.x : src.max.x, (i & 2) == 0 ? src.min.y : src.max.y, (i & 4) == 0 ? src.min.z : src.max.z);
            Vector3 p = model.InverseTransformPoint(fromMesh ? r.transform.TransformPoint(c) : c);
            if (i == 0) box = new Bounds(p, Vector3.zero); else box.Encapsulate(p);
        }
        return true;
    }

    /// <summary>Whether a world point lies within the RV's body, give or take the margin.</summary>
    internal static bool Inside(Vector3 world, float margin)
    {
        Transform? model = RVManager.Model;
        if (model == null) return false;
        if (_boxModel != model)
        {
            bool any = false;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!ModelBox(r, model, out Bounds b)) continue;
                if (!any) { _box = b; any = true; } else _box.Encapsulate(b);
            }
            if (!any) return false;
            _boxModel = model;
        }
        Bounds grown = _box;
        grown.Expand(margin * 2f);
        return grown.Contains(model.InverseTransformPoint(world));
    }

    /// <summary>A static-batched renderer only shows changed materials once it is drawn anew.</summary>
    internal static void RefreshStatic(Renderer r)
    {
        if (r == null || !r.isPartOfStaticBatch || !r.enabled) return;
        r.enabled = false;
        r.enabled = true;
    }

    /// <summary>A joiner's drive request still waiting for the host; true when one was dropped.</summary>
    internal static bool CancelPendingEnter()
    {
        bool was = _pendingEnter;
        _pendingEnter = false;
        return was;
    }

    /// <summary>Every frame: builds the RV's extras once it stands repaired, and follows a drive.</summary>
    internal static void Step()
    {
        Transform? model = RVManager.Model;
        if (model == null || RVManager.IsDestroyed()) return;
        if (!_homeKnown)
        {
            _homeParent = model.parent;
            _homePos = model.position;
            _homeRot = model.rotation;
            _homeKnown = true;
            RvChassis.Prepare(model);
        }
        if (!_built)
        {
            _built = true;
            RvNavWalls.Ensure();
            RvHatch.Ensure(!Away);
            RvSavePoint.Ensure();
            RvEasterEggs.Ensure();
            RvInterior.Show();
            RvPaint.Show();
            MakeWheelPrompt(model);
        }
        if (!_restored)
        {
            _restored = true;
            RepairSave? save = RepairSave.Instance;
            if (save != null && save.Away && Host) Spawn(save.AwayPos, save.AwayRot, "back where it was left");
        }
        if (_chassis == null) return;
        bool driving = Driving;
        if (driving != _driving)
        {
            _driving = driving;
            RvSteps.SetIn(driving);
            if (driving) RvHatch.OnDriveStart(); else { RvHatch.OnDriveStop(); RvBattery.HostStamp(); }
        }
        if (driving) RvSteering.Apply(_chassis);
        RvMapMarker.Update(_chassis, driving);
        if (Host)
        {
            RepairSave.Instance?.SetAway(_chassis.transform.position, _chassis.transform.rotation);
            if (RVManager.Property != null) RvAway.KeepDockHeld(RVManager.Property, _chassis);
        }
    }

    private static void MakeWheelPrompt(Transform model)
    {
        var holder = new GameObject("RVRepairVan_Drive") { layer = InteractionLayer() };
        Transform? main = model.Find("rv/Main");
        holder.transform.SetParent(main != null ? main : model, false);
        _wheel = holder.AddComponent<InteractableObject>();
        _wheel.SetMessage(L10n.T("Drive"));
        _wheel.onInteractStart.AddListener((UnityEngine.Events.UnityAction)(Action)RequestDrive);
    }

    /// <summary>The player takes the wheel: the battery has its say, then the RV goes out.</summary>
    internal static void RequestDrive()
    {
        if (RvBattery.Dead)
        {
            if (!RvBattery.TrySwap()) RvBattery.TellLocalPlayer();
            return;
        }
        if (!Host)
        {
            _pendingEnter = true;
            NetworkBus.SendToHost(RvOp.DriveRequest, 0);
            return;
        }
        TakeOut();
    }

    /// <summary>Brings the RV out on a chassis where it stands. False when it can't go.</summary>
    internal static bool TakeOut()
    {
        if (_chassis != null || !Host) return false;
        Transform? model = RVManager.Model;
        if (model == null || !RepairStateStore.GetRepaired())
        {
            Core.Log.Msg("[Mobile] the RV is not repaired - it stays.");
            return false;
        }
        if (!RvUpgrades.Owned(RvUpgrade.Engine))
        {
            Core.Log.Msg("[Mobile] the RV has no engine - it stays.");
            return false;
        }
        if (RvBattery.HostBlocksStart())
        {
            RvBattery.HostSnapshot();
            RvBattery.TellLocalPlayer();
            return false;
        }
        Step();
        return Spawn(model.position, model.rotation, "taken out");
    }

    private static bool Spawn(Vector3 pos, Quaternion rot, string why)
    {
        VehicleManager manager = NetworkSingleton<VehicleManager>.Instance;
        if (manager == null) { Core.Log.Warning("[Mobile] no vehicle manager - the RV stays."); return false; }
        _spawning = true;
        try { manager.SpawnAndReturnVehicle(ChassisCode, pos, rot, true); }
        finally { _spawning = false; }
        if (_chassis == null) { Core.Log.Error("[Mobile] the chassis did not start - the RV stays."); return false; }
        Core.Log.Msg("[Mobile] the RV is " + why + " at " + pos.ToString("F1") + ".");
        return true;
    }

    /// <summary>
    /// A vehicle that starts while the RV is spawning its chassis, or that the host named as it,
    /// is that chassis; the property's map marker is bound for the trip.
    /// </summary>
    internal static void OnVehicleStartClient(LandVehicle v)
    {
        if (v == null || _chassis != null || !_spawning && (_hostChassis < 0 || v.NetworkObject.ObjectId != _hostChassis)) return;
        Transform? model = RVManager.Model;
        if (model == null) return;
        // The chassis' own body is hidden; the RV's model is what shows.
        foreach (Renderer r in v.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        _chassis = v;
        // The model is hung on the chassis where the model stands, as on a take-out; a chassis
        // started elsewhere (a loaded save) then goes back to its spot, carrying the model.
        Vector3 at = v.transform.position;
        Quaternion turn = v.transform.rotation;
        v.transform.SetPositionAndRotation(model.position, model.rotation);
        model.SetParent(v.transform, true);
        RvChassis.Attach(v, model);
        RvWheels.Capture(model, v, _homePos, _homeRot);
        RvSteps.Capture(model, _homeRot);
        RvTuning.OnAttach(v);
        RvPaint.OnAttach(v);
        RvRedraw.Begin(model);
        v.transform.SetPositionAndRotation(at, turn);
        RvMapMarker.Bind(RVManager.Root);
        if (RVManager.Property != null) RvAway.Begin(RVManager.Property, v);
        RepairSave.Instance?.SetAway(v.transform.position, v.transform.rotation);
        NetworkBus.BroadcastToAll(RvOp.ChassisSync, ChassisId);
    }

    /// <summary>On a joiner: the host's word on which vehicle is the RV's chassis, or -1 when the RV is home.</summary>
    internal static void ApplyChassis(int id)
    {
        _hostChassis = id;
        if (id < 0) { Home("the host sent it home"); return; }
        _pendingEnter = false;
        VehicleManager manager = NetworkSingleton<VehicleManager>.Instance;
        if (manager != null) foreach (LandVehicle v in manager.AllVehicles) OnVehicleStartClient(v);
    }

    /// <summary>Sends the RV home: the joiners hear it first, then the chassis goes.</summary>
    internal static bool HostSendHome(string why)
    {
        if (_chassis == null || !Host) return false;
        NetworkBus.BroadcastToAll(RvOp.ChassisSync, -1);
        return Home(why);
    }

    /// <summary>The chassis goes (the host despawns it), the model is back in its spot.</summary>
    private static bool Home(string why)
    {
        if (_chassis == null) return false;
        LandVehicle chassis = _chassis;
        Transform? model = RVManager.Model;
        RvMapMarker.Release(chassis);
        RvChassis.Detach(chassis);
        RvWheels.Release();
        RvSteps.Release();
        if (model != null)
        {
            model.SetParent(_homeParent, true);
            model.SetPositionAndRotation(_homePos, _homeRot);
        }
        RvRedraw.End();
        _chassis = null;
        _driving = false;
        if (Host) UnityEngine.Object.Destroy(chassis.gameObject);
        RepairSave.Instance?.ClearAway();
        if (RVManager.Property != null) RvAway.End(RVManager.Property);
        RvHatch.OnDriveStop();
        Core.Log.Msg("[Mobile] the RV is home: " + why + ".");
        return true;
    }

    internal static void AskHostToSendHome() => NetworkBus.SendToHost(RvOp.SendHomeRequest, 0);

    /// <summary>The driver gets out: the RV is held still so leaving it does not shove it.</summary>
    internal static void BeforeLocalExit(LandVehicle v)
    {
        if (_chassis == null || v == null || v.Pointer != _chassis.Pointer || v.Rb == null) return;
        v.Rb.velocity = Vector3.zero;
        v.Rb.angularVelocity = Vector3.zero;
    }

    /// <summary>An arrest would impound the RV's chassis: the RV goes home instead.</summary>
    internal static void OnArrestImpound(ArrestNoticeScreen screen)
    {
        if (_chassis == null) return;
        if (Host) HostSendHome("the player was arrested");
        else AskHostToSendHome();
    }

    internal static void Reset()
    {
        _chassis = null;
        _homeParent = null;
        _homeKnown = _spawning = _pendingEnter = _driving = _built = _restored = false;
        _hostChassis = -1;
        _wheel = null;
        _boxModel = null;
        RVManager.Reset();
    }
}
