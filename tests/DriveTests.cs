/*
 * Checks that the RV leaves its parked spot on a drivable chassis, follows it, and comes back.
 * Each test loads a save through Game.Repaired, mostly with the Engine bit set. RvMobile.TakeOut
 * then spawns the chassis, which the test moves or drives before running frames with Host.Frames.
 * The checks read where RVManager.Model, its parts, the map markers and the saved away pose end
 * up. Sending home, whether through RvRepairVanApi.SendHome, Marco-style recovery or an arrest,
 * clears RvMobile.Chassis and puts the model back where it stood before take-out.
 */
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class DriveTests
{
    [Fact]
    public void RvGoesOutFollowsItsChassisAndIsSentHome()
    {
        // The flag is cast to int because Game.Repaired writes it into the "Upgrades" number of
        // the rv_state JSON. Without the Engine bit, TakeOut refuses, as the arrest test shows.
        Game.Repaired((int)RvUpgrade.Engine);
        // Read before TakeOut, because afterwards the model rides the chassis and no longer sits
        // at home.
        Vector3 home = RVManager.Model.position;
        Assert.True(RvMobile.TakeOut());
        var chassis = RvMobile.Chassis;
        chassis.transform.position += new Vector3(30f, 0f, 5f);
        // The frames let the model catch up with the chassis. With home at (x, y, z) and the
        // offset (30, 0, 5), the model must be at (x+30, y, z+5).
        Host.Frames(3);
        Assert.Equal(home + new Vector3(30f, 0f, 5f), RVManager.Model.position);
        // The away position in RepairSave tracks the chassis as it moves, so it is already current
        // before any save.
        Assert.Equal(chassis.transform.position, RepairSave.Instance.AwayPos);
        Assert.True(RvRepairVanApi.SendHome("test"));
        Assert.Null(RvMobile.Chassis);
        Assert.False(RepairSave.Instance.Away);
        // Exact equality: the send-home puts the model back at the very pose it had, not merely
        // near it.
        Assert.Equal(home, RVManager.Model.position);
    }

    [Fact]
    public void AwayPoseSurvivesSaveAndLoad()
    {
        string save = Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        RvMobile.Chassis.transform.SetPositionAndRotation(new Vector3(100f, 0f, -40f), Quaternion.Euler(0f, 90f, 0f));
        // Frames before the save let the away pose be recorded; the frames after the load let the
        // chassis be spawned again from it.
        Host.Frames(2);
        Host.Save();
        Host.LoadMain(save);
        Host.Frames(2);
        Assert.NotNull(RvMobile.Chassis);
        Assert.Equal(new Vector3(100f, 0f, -40f), RvMobile.Chassis.transform.position);
        // The last argument is xUnit's decimal precision, so 90 is matched to two places.
        Assert.Equal(90f, RvMobile.Chassis.transform.rotation.eulerAngles.y, 2);
        Assert.Equal(0f, Vector3.Distance(new Vector3(100f, 0f, -40f), RVManager.Model.position), 3);
        Assert.Equal(0f, Quaternion.Angle(RvMobile.Chassis.transform.rotation, RVManager.Model.rotation), 2);
        // The front wheel staying within 5 units of the model shows the parts came along with the
        // model rather than being left at home.
        Assert.True(Vector3.Distance(RVManager.Model.position, RVManager.Model.Find("rv/WheelFL").position) < 5f);
    }

    [Fact]
    public void OnASecondTripThePropertyMarkerIsOffWhileDriving()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        // The parked marker is taken before any trip, so the check below sees whether the first
        // trip's send-home left it stuck on.
        var parked = RVManager.Root.GetComponent<Il2CppScheduleOne.Map.POI>();
        Assert.True(RvMobile.TakeOut());
        Assert.True(RvRepairVanApi.SendHome("first trip"));
        Assert.True(RvMobile.TakeOut());
        RvMobile.Chassis.LocalPlayerIsDriver = true;
        Host.Frames(1);
        Assert.True(RvMobile.Chassis.POI.enabled);
        Assert.False(parked.enabled);
    }

    [Fact]
    public void BatchedPartsAreDrawnWithTheChassisTheStepFoldedAndTheWheelTurnedUntilHome()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Transform main = RVManager.Model.Find("rv/Main");
        Transform pivot = main.Find(RvChassis.PivotName);
        var shell = main.GetComponent<MeshRenderer>();
        Assert.True(RvMobile.TakeOut());
        // The shell's position in chassis-local space. After the chassis moves, mapping this point
        // back through the chassis must land on the shell again.
        Vector3 onChassis = RvMobile.Chassis.transform.InverseTransformPoint(main.position);
        RvMobile.Chassis.LocalPlayerIsDriver = true;
        // A 90° turn about the steering axis of the chassis profile, which the batched wheel draw
        // has to pick up through the pivot.
        pivot.localRotation *= Quaternion.AngleAxis(90f, Chassis.Api.ChassisApi.Profiles[RvChassis.Code].Steering.Axis); // the Chassis mod turns it
        RvMobile.Chassis.transform.SetPositionAndRotation(new Vector3(50f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
        Host.Frames(40);
        Assert.False(shell.forceRenderingOff); // the shell is out of the batch and rides with the chassis
        Assert.Equal(0f, Vector3.Distance(RvMobile.Chassis.transform.TransformPoint(onChassis), main.position), 3);
        // The shell must not also be drawn by the batch while it renders itself.
        Assert.DoesNotContain(Graphics.Drawn, d => d.Mesh.name == "rv_Main");
        foreach (Transform part in new[] { main.Find("Steps"), pivot.Find("SteeringWheel") })
        {
            // Single demands exactly one batched draw per mesh. The drawn matrix must map the
            // local origin and (1, 1, 1) to the same world points as the part's own transform, so
            // it carries both the pivot turn and the chassis move.
            var drawn = Graphics.Drawn.Single(d => d.Mesh == part.GetComponent<MeshFilter>().sharedMesh).Matrix;
            foreach (Vector3 p in new[] { Vector3.zero, Vector3.one })
                Assert.Equal(0f, Vector3.Distance(part.TransformPoint(p), drawn.MultiplyPoint3x4(p)), 3);
        }
        Assert.True(RvRepairVanApi.SendHome("test"));
        Host.Frames(1);
        // Once home, the steps leave the batch and their own renderer is switched back on.
        Assert.DoesNotContain(Graphics.Drawn, d => d.Mesh.name == "Steps");
        Assert.False(main.Find("Steps").GetComponent<MeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void RvStaysWithoutRepairOrEngineAndAnArrestSendsItHome()
    {
        // A fresh save has no rv_state, so there is no repair and TakeOut is refused. A repaired
        // save with upgrades 0 is refused too, and only the Engine bit lets the RV out.
        Game.Fresh();
        Assert.False(RvMobile.TakeOut());
        Game.Repaired();
        Assert.False(RvMobile.TakeOut());
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        // Opening the arrest notice is enough to send the RV home.
        new GameObject("Arrest").AddComponent<ArrestNoticeScreen>().Open();
        Assert.Null(RvMobile.Chassis);
    }

    [Fact]
    public void RiderStandingInsideMovesAndTurnsWithTheRv()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        // A point one unit up and half a unit across in model space, used as the rider's spot.
        Vector3 seat = RVManager.Model.TransformPoint(new Vector3(0.5f, 1f, 0f));
        var rider = Game.Player(7, seat);
        Player.Local = rider;
        PlayerMovement.Instance = rider.gameObject.AddComponent<PlayerMovement>();
        // Game.Offline in finally clears Player.Local, the player list and
        // PlayerMovement.Instance, so the rider does not leak into later tests.
        try
        {
            // One frame before any move lets the rider be seen standing inside.
            Host.Frames(1);
            var chassis = RvMobile.Chassis.transform;
            for (int i = 0; i < 10; i++)
            {
                // Each step moves 0.5 along x and turns 9° about world up, applied before the
                // current rotation. Ten steps make 5 units and 90°.
                chassis.SetPositionAndRotation(chassis.position + new Vector3(0.5f, 0f, 0f), Quaternion.Euler(0f, 9f, 0f) * chassis.rotation);
                Host.Frames(1);
            }
            Assert.Equal(0f, Vector3.Distance(RVManager.Model.TransformPoint(new Vector3(0.5f, 1f, 0f)), rider.transform.position), 3);
            // Game.Player leaves the rider unrotated, so 10 × 9° gives yaw 90.
            Assert.Equal(90f, rider.transform.eulerAngles.y, 2);
            // A rider 50 units off to the side is no longer counted on board after a frame.
            rider.transform.position += new Vector3(0f, 0f, 50f);
            Host.Frames(1);
            Assert.False(RvRide.OnBoard);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void DrivingSteersAndRollsTheTyresAndTheMarkerGoesWithTheChassis()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        var parked = RVManager.Root.GetComponent<Il2CppScheduleOne.Map.POI>();
        Assert.True(RvMobile.TakeOut());
        var chassis = RvMobile.Chassis;
        Transform tyre = RVManager.Model.Find("rv/WheelFL");
        chassis.LocalPlayerIsDriver = true;
        chassis.Speed_Kmh = 40f;
        foreach (var wheel in chassis.GetComponentsInChildren<WheelCollider>(true))
            if (wheel.name.StartsWith("WheelF")) wheel.steerAngle = 20f;
        Host.Frames(2);
        // The chassis maximum steer angle reads 25 after the frames.
        Assert.Equal(25f, chassis.MaxSteerAngle, 2);
        Assert.Equal(20f, (Quaternion.Inverse(chassis.transform.rotation) * tyre.rotation).eulerAngles.y, 1);
        Assert.True(chassis.POI.enabled);
        Assert.Equal("RV", chassis.POI.MainText);
        Assert.False(parked.enabled);

        chassis.OnLocalPlayerExit();
        foreach (var wheel in chassis.GetComponentsInChildren<WheelCollider>(true)) wheel.steerAngle = 0f;
        Host.Frames(1);
        // The chassis moves π/4 forward with no steering. A 90° (π/2 rad) roll of the tyre matches
        // a wheel of radius 0.5, since π/4 ÷ 0.5 = π/2.
        chassis.transform.position += chassis.transform.forward * (Mathf.PI * 0.25f);
        Host.Frames(1);
        Assert.Equal(90f, Quaternion.Angle(chassis.transform.rotation, tyre.rotation), 1);
        // Once the local player has left the driver's seat, the parked marker is back on.
        Assert.True(parked.enabled);
        Assert.True(RvRepairVanApi.SendHome("test"));
        Assert.False(chassis.POI.enabled);
    }
}
