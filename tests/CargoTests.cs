/*
 * Tests how the mod treats things inside the RV while it is out on its chassis. A loose rigidbody
 * must keep its velocity turning with the chassis and be pushed against the chassis's
 * acceleration, but only while it is inside the model. A grid item on a tilted floor must sit
 * flush on its tile. Pouring must be judged against the tilted floor, and a stream must report the
 * vessel below as what it hit. OutTilted and Put build each scene before the game code under test
 * is called.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Tools;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class CargoTests
{
    /// <summary>The RV out on its chassis, its model standing tilted on it by the degrees.</summary>
    private static Transform OutTilted(float degrees)
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        Transform model = RVManager.Model;
        // Multiplying on the left turns the model about its parent's x axis, so the tilt comes on
        // top of whatever local rotation the model already had.
        model.localRotation = Quaternion.Euler(degrees, 0f, 0f) * model.localRotation;
        return model;
    }

    private static T Put<T>(string name, Transform parent, Vector3 local) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        // A Transform cannot be added with AddComponent, so for that type the new object's own
        // transform is returned.
        return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    [Fact]
    public void LooseItemTurnsWithTheRvAndIsPushedAgainstItsAcceleration()
    {
        Transform model = OutTilted(0f);
        Transform chassis = RvMobile.Chassis.transform;
        var crate = Put<Rigidbody>("Crate", model, new Vector3(0f, 1f, 0f));
        crate.velocity = new Vector3(0f, 0f, 1f);
        Host.Frames(13); // the RV looks for loose items every quarter second
        chassis.rotation = Quaternion.Euler(0f, 90f, 0f) * chassis.rotation;
        Host.Frames(1);
        // A 90 degree yaw maps (0,0,1) to (1,0,0), so the crate's velocity must have turned with
        // the chassis to within three decimals.
        Assert.Equal(0f, Vector3.Distance(new Vector3(1f, 0f, 0f), crate.velocity), 3);

        crate.velocity = Vector3.zero;
        // Each frame the chassis moves 0.01 further than the frame before (0.01, 0.02 up to 0.2),
        // so it accelerates along +x and the crate is expected to be pushed toward -x.
        for (int i = 1; i <= 20; i++)
        {
            chassis.position += new Vector3(0.01f * i, 0f, 0f);
            Host.Frames(1);
        }
        Assert.True(crate.velocity.x < -0.1f);

        crate.transform.SetParent(null, true); // carried out and dropped outside
        crate.velocity = new Vector3(0f, 0f, 1f);
        chassis.rotation = Quaternion.Euler(0f, 90f, 0f) * chassis.rotation;
        Host.Frames(1);
        // Outside the model the crate is no longer cargo, so the same turn must leave its velocity
        // exactly as set.
        Assert.Equal(new Vector3(0f, 0f, 1f), crate.velocity);
    }

    [Fact]
    public void ItemPlacedOnTheTiltedRvFloorLandsOnItsTileAlongTheFloor()
    {
        Transform model = OutTilted(4f);
        var grid = Put<Grid>("Grid", model, new Vector3(0f, 0.5f, 0f));
        var tile = Put<Tile>("Tile", grid.transform, new Vector3(1f, 0f, 1f));
        grid.Tiles.Add(tile);
        // The item is created beside the model and then reparented with its world pose kept, so
        // RefreshTransform starts from an untilted, misplaced pose.
        var item = Put<GridItem>("Shelf", model.parent, Vector3.zero);
        item.transform.SetParent(grid.transform, true);
        item.transform.rotation = Quaternion.identity; // the game's pose, level with the world
        item.OwnerGrid = grid;
        item.BuildPoint = Put<Transform>("BuildPoint", item.transform, Vector3.zero);
        item.OriginFootprint = Put<FootprintTile>("Footprint", item.transform, new Vector3(0.25f, 0f, 0.25f));
        // The origin footprint sits 0.25 off the build point on x and z, so the item has to be
        // shifted for that footprint to land on the tile at (1,0,1).
        item.CoordinatePairs.Add(new CoordinatePair { coord2 = tile.Coord });

        item.RefreshTransform();
        // Both the item's rotation and the footprint's position are compared against the grid and
        // tile, which share the model's 4 degree tilt.
        Assert.Equal(0f, Quaternion.Angle(grid.transform.rotation, item.transform.rotation), 2);
        Assert.Equal(0f, Vector3.Distance(tile.transform.position, item.OriginFootprint.transform.position), 3);
    }

    [Fact]
    public void PourInTheTiltedRvIsMeasuredAgainstItsFloorAndItsStreamFillsTheVesselBelow()
    {
        Transform model = OutTilted(4f);
        var module = Put<PourableModule>("Jug", model, new Vector3(0f, 1.5f, 0f));
        module.AngleFromUpToPour = 65f;
        module.NormalizedLiquidLevel = 1f;
        module.PourPoint = Put<Transform>("Spout", module.transform, Vector3.zero);
        // The spout direction lies in the y-z plane, the given degrees away from world up.
        Vector3 Leaning(float degrees) => new Vector3(0f, Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));

        module.PourPoint.rotation = Quaternion.LookRotation(Leaning(67f)); // 63 degrees from the RV's floor up
        module.UpdatePouring();
        // With a 65 degree threshold, 63 degrees from the tilted floor must not pour, while 69
        // degrees must. The threshold itself must stay at 65.
        Assert.Equal(1f, module.NormalizedLiquidLevel);
        Assert.Equal(65f, module.AngleFromUpToPour);
        module.PourPoint.rotation = Quaternion.LookRotation(Leaning(73f)); // 69 degrees from it
        module.UpdatePouring();
        Assert.True(module.NormalizedLiquidLevel < 1f);

        var jar = Put<Fillable>("Jar", model, Vector3.zero);
        jar.transform.position = module.PourPoint.position - new Vector3(0f, 0.5f, 0f);
        jar.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        var stream = module.PourPoint.gameObject.AddComponent<ParticleCollisionDetector>();
        GameObject hit = null;
        stream.onCollision.AddListener(g => hit = g);
        // The collision reports the chassis, yet the listener is expected to receive the jar set
        // 0.5 below the spout.
        stream.OnParticleCollision(RvMobile.Chassis.gameObject);
        Assert.Same(jar.gameObject, hit);
    }
}
