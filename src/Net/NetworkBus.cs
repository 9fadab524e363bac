using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne.PlayerScripts;
using WelteNia;
using RVRepairVan.Base;

namespace RVRepairVan.Net;

/// <summary>What a message asks for or tells.</summary>
internal enum RvOp
{
    Hello = 1,
    BatterySwap = 2,
    BatterySync = 3,
    HatchRequest = 4,
    HatchSync = 5,
    PaintSync = 6,
    RiderPose = 7,
    UpgradeRequest = 8,
    UpgradesSync = 9,
    InteriorRequest = 10,
    InteriorSync = 11,
    SendHomeRequest = 12,
    DriveRequest = 13,
    PayAnswer = 14,
    ChassisSync = 15,
}

/// <summary>One message: its op, the sender's network object id and up to three values.</summary>
internal readonly struct RvMsg
{
    internal readonly RvOp Op;
    internal readonly int Sender;
    internal readonly int A;
    internal readonly int B;
    internal readonly int C;

    internal RvMsg(RvOp op, int sender, int a, int b, int c) { Op = op; Sender = sender; A = a; B = b; C = c; }

    internal byte[] Encode()
    {
        var bytes = new byte[20];
        int[] v = { (int)Op, Sender, A, B, C };
        for (int i = 0; i < v.Length; i++) BitConverter.GetBytes(v[i]).CopyTo(bytes, i * 4);
        return bytes;
    }

    internal static bool TryDecode(byte[] bytes, out RvMsg m)
    {
        m = default;
        if (bytes == null || bytes.Length != 20) return false;
        int At(int i) => BitConverter.ToInt32(bytes, i * 4);
        m = new RvMsg((RvOp)At(0), At(1), At(2), At(3), At(4));
        return true;
    }
}

/// <summary>
/// The RV's messages between the host and the joiners over the game's network: requests go to
/// the host, syncs from the host to every joiner. Offline nothing is sent; the host handles its
/// own requests at once. Received messages are handled on the next frame's Pump.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class NetworkBus
{
    private const string Channel = "RVRepairVan";
    private static bool _started;
    private static readonly Queue<byte[]> _inbox = new();

    /// <summary>A game with other players in it.</summary>
    internal static bool Online => InstanceFinder.IsServer ? InstanceFinder.ClientCount > 1 : InstanceFinder.IsClient;

    internal static bool IsServer => InstanceFinder.IsServer;

    private static int LocalId
    {
        get
        {
            Player local = Player.Local;
            return local != null && local.NetworkObject != null ? local.NetworkObject.ObjectId : -1;
        }
    }

    internal static void Start()
    {
        if (_started) return;
        _started = true;
        Broadcasts.Register(Channel, bytes => { lock (_inbox) _inbox.Enqueue(bytes); });
        Core.Log.Msg("[Net] the RV's message channel is open.");
    }

    internal static void SendToHost(RvOp op, int a, int b = 0, int c = 0)
    {
        if (!Online) return;
        var m = new RvMsg(op, LocalId, a, b, c);
        if (IsServer) { Handle(m); return; }
        Broadcasts.ToServer(Channel, m.Encode());
    }

    internal static void BroadcastToAll(RvOp op, int a, int b = 0, int c = 0)
    {
        if (!Online || !IsServer) return;
        Broadcasts.ToClients(Channel, new RvMsg(op, LocalId, a, b, c).Encode());
    }

    /// <summary>A joiner that enters the main scene asks the host for the RV's state.</summary>
    internal static void Hello()
    {
        if (Online && !IsServer) SendToHost(RvOp.Hello, 0);
    }

    /// <summary>Handles what has come in since the last frame.</summary>
    internal static void Pump()
    {
        while (true)
        {
            byte[] bytes;
            lock (_inbox)
            {
                if (_inbox.Count == 0) return;
                bytes = _inbox.Dequeue();
            }
            if (!RvMsg.TryDecode(bytes, out RvMsg m)) { Core.Log.Warning("[Net] a message of the wrong size - dropped."); continue; }
            try { Handle(m); }
            catch (Exception e) { Core.Log.Error($"[Net] handling {m.Op} failed: {e}"); }
        }
    }

    private static void Handle(RvMsg m)
    {
        if (IsServer)
        {
            switch (m.Op)
            {
                case RvOp.Hello:
                    RvHatch.HostSnapshot();
                    RvBattery.HostSnapshot();
                    RvPaint.Broadcast();
                    RvUpgrades.Broadcast();
                    BroadcastToAll(RvOp.InteriorSync, RvInterior.Unlocked, RvInterior.Removed);
                    BroadcastToAll(RvOp.ChassisSync, RvMobile.ChassisId);
                    break;
                case RvOp.BatterySwap: RvBattery.HostOnSwap(); break;
                case RvOp.HatchRequest: RvHatch.HostOnRequest(m.A); break;
                case RvOp.UpgradeRequest: RvUpgrades.HostOnRequest(m.A, m.B); break;
                case RvOp.InteriorRequest: RvInterior.HostOnRequest(m.A, m.B, m.C); break;
                case RvOp.SendHomeRequest: RvMobile.HostSendHome("a joiner asked"); break;
                case RvOp.DriveRequest: RvMobile.RequestDrive(); break;
                case RvOp.RiderPose:
                    // The host shows the rider and passes the pose on to the other joiners.
                    RvRiders.OnPose(m);
                    BroadcastToAll(RvOp.RiderPose, m.A, m.B, m.C);
                    break;
            }
            return;
        }
        switch (m.Op)
        {
            case RvOp.BatterySync: RvBattery.ApplySync(m.A); break;
            case RvOp.HatchSync: RvHatch.ApplySync(m.A); break;
            case RvOp.PaintSync: RvPaint.ApplySync(m.A, m.B, m.C != 0); break;
            case RvOp.UpgradesSync: RvUpgrades.ApplySync(m.A); break;
            case RvOp.InteriorSync: RvInterior.ApplySync(m.A, m.B); break;
            case RvOp.PayAnswer: ClientPayment.Settle(m.A, m.B != 0); break;
            case RvOp.ChassisSync: RvMobile.ApplyChassis(m.A); break;
            case RvOp.RiderPose: RvRiders.OnPose(m); break;
        }
    }

    internal static void Reset()
    {
        lock (_inbox) _inbox.Clear();
        RvUpgrades.ResetClient();
        RvInterior.ResetClient();
    }
}
