/*
 * Runs host and joiner in one process. Game.AsHost and Game.AsJoiner flip the InstanceFinder
 * flags, Broadcasts.Sent records each outgoing message, and Game.Carry replays the unhandled ones
 * with the receiving role set and a frame after each. When both sides need their own scene, the
 * test loads a save again with Game.Repaired between roles. RvMsg.TryDecode reads the op and
 * arguments of the last sent message.
 */
using Il2CppFishNet;
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using RVRepairVan.Garage;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class NetTests
{
    [Fact]
    public void JoinerGetsTheFlatBatteryAndItsSwapIsDoneOnTheHost()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        // The host-side store has a dead battery. Hello then Carry hands it to the joiner, whose
        // RvBattery reports dead.
        RepairStateStore.SetBatteryDead(true);
        try
        {
            Game.AsJoiner();
            NetworkBus.Hello();
            Game.Carry();
            Assert.False(InstanceFinder.IsServer);
            Assert.True(RvBattery.Dead);

            Game.HoldBattery();
            // With a battery held, the joiner's drive request goes to the host. The host clears
            // the stored dead flag, and the joiner's copy follows.
            RvMobile.RequestDrive();
            Game.Carry();
            Assert.False(RepairStateStore.GetBatteryDead());
            Assert.False(RvBattery.Dead);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void JoinerRecoveryAsksTheHostToSendTheRvHome()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        Player.Local = new GameObject("Player").AddComponent<Player>();
        Player.Local.LastDrivenVehicle = RvMobile.Chassis;
        try
        {
            Game.AsJoiner();
            Object.FindObjectOfType<Il2CppScheduleOne.NPCs.CharacterClasses.Marco>().RecoverVehicle(RvMobile.Chassis);
            // On a joiner the recovery is only requested. The chassis stays until Carry delivers
            // the request to the host, which sends the RV home.
            Assert.NotNull(RvMobile.Chassis);
            Game.Carry();
            Assert.Null(RvMobile.Chassis);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void JoinerTakesTheHostsChassisAsTheRvsAndLetsItGoWhenItIsSentHome()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        try
        {
            Game.AsHost();
            Assert.True(RvMobile.TakeOut());
            int id = RvMobile.ChassisId;
            // The take-out and the send-home each broadcast a ChassisSync. The local function
            // picks the last one by its first argument: the chassis id for take-out, -1 for home.
            RvMobile.HostSendHome("test");
            (string Channel, bool ToServer, byte[] Bytes) Sync(int a) => Broadcasts.Sent.Last(s => RvMsg.TryDecode(s.Bytes, out RvMsg m) && m.Op == RvOp.ChassisSync && m.A == a);
            var (take, home) = (Sync(id), Sync(-1));

            Game.Repaired((int)RvUpgrade.Engine); // the joiner's own scene, the RV at home
            Game.AsJoiner();
            Vector3 homePos = RVManager.Model.position, at = new Vector3(60f, 0f, 0f);
            var v = VehicleManager.Instance.SpawnAndReturnVehicle(RvMobile.ChassisCode, at, Quaternion.Euler(0f, 90f, 0f), true);
            // The spawned vehicle is given the host's object id, which is how the take-out message
            // finds it.
            v.NetworkObject.ObjectId = id; // the host's chassis, started on the joiner
            Assert.Null(RvMobile.Chassis);
            Broadcasts.Deliver(take.Channel, take.Bytes);
            Host.Frames(1);
            Assert.Same(v, RvMobile.Chassis);
            Assert.True(RvGarage.IsRv(v));
            // Adopting the chassis moves the model to the chassis position, (60, 0, 0).
            Assert.Equal(0f, Vector3.Distance(at, RVManager.Model.position), 3);

            Broadcasts.Deliver(home.Channel, home.Bytes);
            Host.Frames(1);
            Assert.Null(RvMobile.Chassis);
            // The home message releases the chassis and puts the model back at its home pose.
            Assert.Equal(homePos, RVManager.Model.position);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void OfflineNothingIsSent()
    {
        // Without AsHost or AsJoiner, the process plays alone, and take-out and send-home add
        // nothing to Broadcasts.Sent.
        Game.Repaired((int)RvUpgrade.Engine);
        int before = Broadcasts.Sent.Count;
        Assert.True(RvMobile.TakeOut());
        RvMobile.HostSendHome("test");
        Assert.Equal(before, Broadcasts.Sent.Count);
    }

    /// <summary>
    /// Decodes the last sent message, or default when it does not decode.
    /// </summary>
    private static RvMsg Last => RvMsg.TryDecode(Broadcasts.Sent[^1].Bytes, out RvMsg m) ? m : default;

    [Fact]
    public void JoinersHatchRequestMovesTheHostsHatchAndTheHostsHatchReachesJoiners()
    {
        Game.Repaired();
        try
        {
            Game.AsJoiner();
            Game.UseHatch();
            // A joiner's use does not move the lid itself; it sends HatchRequest with 0 to the
            // server.
            Assert.Equal((RvOp.HatchRequest, 0, true), (Last.Op, Last.A, Broadcasts.Sent[^1].ToServer));

            Game.AsHost();
            Game.Repaired(); // the host's own scene, its hatch open
            // Delivered to a host whose hatch is open, the request closes it, and the host then
            // sends HatchSync to the clients.
            Game.Carry();
            Assert.False(RvHatch.IsOpen);
            Assert.Equal((RvOp.HatchSync, 0, false), (Last.Op, Last.A, Broadcasts.Sent[^1].ToServer));

            Game.AsHost();
            Game.Repaired();
            Game.UseHatch();
            // Carry delivers the host's HatchSync as a joiner, so this fresh scene's open hatch
            // must close.
            Game.Repaired(); // the joiner's own scene, its hatch open
            Game.Carry();
            Assert.False(RvHatch.IsOpen);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void PaintSetOnTheHostShowsOnAJoinerWithoutItStoringIt()
    {
        Game.Repaired();
        try
        {
            Game.AsHost();
            // Set as host, then delivered into a joiner scene with stock paint, where the shell
            // must turn red.
            RvPaint.HostSet("FF0000,classic", "test");
            Game.Repaired(); // the joiner's own scene, stock paint
            Game.Carry();
            Assert.Equal(new Color(1f, 0f, 0f, 1f), Game.Body);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void RidersPoseIsShownByOthersUntilClearedAndOwnEchoIsIgnored()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        Transform chassis = RvMobile.Chassis.transform;
        Vector3 seat = RVManager.Model.TransformPoint(new Vector3(0.5f, 1f, 0f));
        Vector3 away = new Vector3(500f, 0f, 500f);
        var rider = Game.Player(7, seat);
        var other = Game.Player(8, away);
        var walk = rider.gameObject.AddComponent<PlayerMovement>();
        // Switches the local player. Only the rider has a PlayerMovement, so only the rider can
        // stand on board.
        void Play(Player who) { Player.Local = who; PlayerMovement.Instance = who == rider ? walk : null; }
        try
        {
            Game.AsJoiner();
            Play(rider);
            Host.Frames(1);
            // One frame on the seat as a joiner sends the rider's pose to the server, tagged with
            // id 7.
            Assert.Equal((RvOp.RiderPose, 7, true), (Last.Op, Last.A, Broadcasts.Sent[^1].ToServer));

            Play(other);
            rider.transform.position = away;
            Game.Carry();
            // Seen from the other player, the delivered pose pulls the rider back from far away
            // onto the seat. Moving the chassis 10 along x then moves the rider with it.
            Assert.Equal(0f, Vector3.Distance(seat, rider.transform.position), 2);
            chassis.position += new Vector3(10f, 0f, 0f);
            Host.Frames(1);
            Assert.Equal(0f, Vector3.Distance(seat + new Vector3(10f, 0f, 0f), rider.transform.position), 2);

            Play(rider);
            rider.transform.position = away;
            Host.Frames(1); // off the RV: the rider's clear
            // Leaving the RV sends a pose whose second argument is -1, the clear.
            Assert.Equal((RvOp.RiderPose, -1, true), (Last.Op, Last.B, Broadcasts.Sent[^1].ToServer));
            Play(other);
            Game.Carry();
            rider.transform.position = away;
            Host.Frames(1);
            // Once the clear is delivered, the rider's position is no longer overridden.
            Assert.Equal(away, rider.transform.position);

            Play(rider);
            rider.transform.position = seat + new Vector3(10f, 0f, 0f);
            Host.Frames(10);
            // The rider's own pose comes back while the rider is local. After that, with no local
            // player, the rider must stay where put.
            Game.Carry(); // the rider's own pose, echoed
            Play(null);
            rider.transform.position = away;
            Host.Frames(1);
            Assert.Equal(away, rider.transform.position);
        }
        finally { Game.Offline(); }
    }
}
