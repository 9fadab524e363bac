// Stand-in for the game's vehicles (Il2CppScheduleOne.Vehicles), map markers, arrest screen and
// water volumes: a LandVehicle is a GameObject with a Rigidbody and wheel colliders; the
// VehicleManager spawns one with its network id and starts it as the game's network start would. The methods the
// mod's patches target are real, non-inlined methods.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public enum EParkingAlignment { FrontToKerb, RearToKerb }

    public class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
    }

    public class LandVehicle : MonoBehaviour
    {
        public string VehicleName = "Vehicle";
        public string VehicleCode = "";
        public Rigidbody Rb;
        public Transform centerOfMass;
        public float diffGearing = 3f;
        public AnimationCurve motorTorque = new AnimationCurve();
        public float steerRate = 60f;
        public float MaxSteerAngle = 35f;
        public float Speed_Kmh;
        public bool LocalPlayerIsDriver;
        public Map.POI POI;
        public Il2CppFishNet.Object.NetworkObject NetworkObject;
        public Il2CppReferenceArray<VehicleSeat> Seats = new Il2CppReferenceArray<VehicleSeat>(0);

        public void OverrideMaxSteerAngle(float angle) { MaxSteerAngle = angle; }

        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnStartClient() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnLocalPlayerExit() { LocalPlayerIsDriver = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TeleportToNavMesh() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RecoverVehicle() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTransform(Vector3 pos, Quaternion rot) { transform.SetPositionAndRotation(pos, rot); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AlignTo(Transform target, EParkingAlignment type, bool network) { transform.SetPositionAndRotation(target.position, target.rotation); }
    }

    public class VehicleManager : DevUtilities.NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> AllVehicles = new List<LandVehicle>();
        private static int _lastId = 1000;

        /// <summary>Builds a small car: body, rigidbody, four wheel colliders and two seats, then starts it.</summary>
        public LandVehicle SpawnAndReturnVehicle(string code, Vector3 position, Quaternion rotation, bool playerOwned)
        {
            var go = new GameObject(code);
            go.transform.SetPositionAndRotation(position, rotation);
            var v = go.AddComponent<LandVehicle>();
            v.VehicleCode = code;
            v.VehicleName = code;
            v.Rb = go.AddComponent<Rigidbody>();
            v.Rb.isKinematic = true;
            v.POI = go.AddComponent<Map.POI>();
            v.NetworkObject = go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            // In this stub ids come from a static counter that starts above 1000 and keeps rising
            // across every spawn in the process. In FishNet the server's spawn assigns ObjectId
            // instead.
            v.NetworkObject.ObjectId = ++_lastId; // the network's id, the same on every side
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = new Vector3(1.8f, 1.2f, 4f);
            var com = new GameObject("CenterOfMass").transform;
            com.SetParent(go.transform, false);
            com.localPosition = new Vector3(0f, 0.4f, -0.2f);
            v.centerOfMass = com;
            v.motorTorque.AddKey(0f, 300f);
            v.motorTorque.AddKey(100f, 200f);
            foreach (var (x, z) in new[] { (-0.8f, 1.4f), (0.8f, 1.4f), (-0.8f, -1.4f), (0.8f, -1.4f) })
            {
                var w = new GameObject("Wheel" + (z > 0 ? "F" : "R") + (x < 0 ? "L" : "R"));
                w.transform.SetParent(go.transform, false);
                w.transform.localPosition = new Vector3(x, 0.35f, z);
                var wc = w.AddComponent<WheelCollider>();
                wc.radius = 0.35f;
                wc.suspensionDistance = 0.2f;
            }
            var seats = new List<VehicleSeat>();
            foreach (bool driver in new[] { true, false })
            {
                var s = new GameObject(driver ? "DriverSeat" : "PassengerSeat").AddComponent<VehicleSeat>();
                s.transform.SetParent(go.transform, false);
                s.isDriverSeat = driver;
                seats.Add(s);
            }
            v.Seats = new Il2CppReferenceArray<VehicleSeat>(seats.ToArray());
            AllVehicles.Add(v);
            v.OnStartClient();
            return v;
        }
    }

    public class VehicleCamera : MonoBehaviour
    {
        public LandVehicle vehicle;
        public Transform cameraOrigin;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 LimitCameraPosition(Vector3 targetPosition) => targetPosition;
    }
}

namespace Il2CppScheduleOne.Vehicles.AI
{
    public class VehicleTeleporter : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void MoveToGraph(bool resetRotation = true) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void MoveToRoadNetwork(bool resetRotation = true) { }
    }
}

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour
    {
        public string MainText { get; private set; } = "";
        public RectTransform UI;
        public bool UISetup;
        public RectTransform IconContainer;
        public void SetMainText(string text) { MainText = text; }
    }

    public class WaterCollider : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter(Collider other) { }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class ArrestNoticeScreen : MonoBehaviour
    {
        public bool IsOpen;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Open() { IsOpen = true; }
    }
}
