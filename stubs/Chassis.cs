/*
 * Stand-in for the Chassis.Api of the Chassis mod, which cannot be had here. It keeps the
 * profiles registered, which profile each vehicle is assigned, each vehicle's tuning keys (with
 * the TuningChanged event), its paint targets, and paints renderers with a "RRGGBB[,finish]" value.
 * Seats are fitted by plain geometry around the point the caller gives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Api
{
    public class SteeringProfile { public string Path; public Vector3 Axis; public float Ratio, Max; }
    public class LampProfile { }
    public class HornProfile { public Vector3 Position; public float Volume; }
    public class FeetProfile { public Vector3 Position, Knee; }
    public class HandsProfile { public Vector3 GripStart, Elbow; public float RimRadius, RimOffset, GripAngle; }
    public class SeatProfile { public Vector3 Eyes; public float Yaw; public FeetProfile Feet; public HandsProfile Hands; }

    public class ChassisProfile
    {
        public string Code, Frame;
        public SteeringProfile Steering;
        public LampProfile Lamps;
        public HornProfile Horn;
        public bool AutoLights;
        public List<SeatProfile> Seats = new List<SeatProfile>();
    }

    public class PaintTarget
    {
        public Renderer Renderer { get; }
        public int Index { get; }
        public bool Secondary { get; }
        public PaintTarget(Renderer renderer, int index, bool secondary) { Renderer = renderer; Index = index; Secondary = secondary; }
    }

    public struct TuningStats { public float Steer; }

    public static class ChassisApi
    {
        public static readonly Dictionary<string, ChassisProfile> Profiles = new Dictionary<string, ChassisProfile>();
        public static readonly Dictionary<LandVehicle, string> Assigned = new Dictionary<LandVehicle, string>();
        private static readonly Dictionary<LandVehicle, Dictionary<string, string>> Tunings = new Dictionary<LandVehicle, Dictionary<string, string>>();
        private static readonly Dictionary<LandVehicle, List<PaintTarget>> Paint = new Dictionary<LandVehicle, List<PaintTarget>>();
        private static readonly Dictionary<Material, Color> Stock = new Dictionary<Material, Color>();

        public static event Action<LandVehicle, string> TuningChanged;

        /// <summary>False when a profile with the code was already there (it is replaced).</summary>
        public static bool Register(ChassisProfile p)
        {
            bool added = !Profiles.ContainsKey(p.Code);
            Profiles[p.Code] = p;
            return added;
        }

        public static void Assign(LandVehicle v, string code) => Assigned[v] = code;
        public static void Unassign(LandVehicle v) { Assigned.Remove(v); Paint.Remove(v); }

        public static SeatProfile FitSeat(LandVehicle chassis, int index, Vector3 seatClosest, Transform model, Transform pivot, float hip)
        {
            Transform t = chassis.transform;
            var seat = new SeatProfile
            {
                Eyes = model.InverseTransformPoint(seatClosest + t.up * (hip + 0.6f)),
                Yaw = t.eulerAngles.y - model.eulerAngles.y,
                Feet = new FeetProfile(),
                Hands = new HandsProfile
                {
                    GripStart = model.InverseTransformPoint(pivot != null ? pivot.position : seatClosest + t.forward * 0.3f + t.up * hip),
                    Elbow = model.InverseTransformPoint(seatClosest + t.forward * 0.2f + t.up * (hip + 0.2f)),
                },
            };
            return seat;
        }

        private static Dictionary<string, string> Of(LandVehicle v)
        {
            if (!Tunings.TryGetValue(v, out var d)) Tunings[v] = d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return d;
        }

        public static IReadOnlyDictionary<string, string> Tuning(LandVehicle v) => Of(v);

        public static string GetTuning(LandVehicle v, string key) => Of(v).TryGetValue(key, out var s) ? s : null;

        /// <summary>A null value clears the key; the change is announced as the real mod does.</summary>
        public static bool SetTuning(LandVehicle v, string key, string value)
        {
            if (v == null || string.IsNullOrEmpty(key)) return false;
            if (value == null) Of(v).Remove(key); else Of(v)[key] = value;
            if ((key == "paint" || key == "paint2") && Paint.TryGetValue(v, out var targets))
                PaintRenderers(targets.FindAll(p => p.Secondary == (key == "paint2")), value ?? "");
            TuningChanged?.Invoke(v, key);
            return true;
        }

        public static TuningStats TuningStatsOf(LandVehicle v) =>
            new TuningStats { Steer = float.TryParse(GetTuning(v, "steer"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 1f };

        public static void SetPaintTargets(LandVehicle v, List<PaintTarget> targets) => Paint[v] = targets;

        /// <summary>"" puts the stock colour back; false when the value is no colour.</summary>
        public static bool PaintRenderers(List<PaintTarget> targets, string value)
        {
            Color c = default;
            bool stock = string.IsNullOrEmpty(value);
            if (!stock)
            {
                string hex = value.Split(',')[0];
                if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, null, out int rgb)) return false;
                c = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
            }
            foreach (var t in targets)
            {
                var mats = t.Renderer?.sharedMaterials;
                if (mats == null || t.Index >= mats.Length || mats[t.Index] == null) continue;
                Material m = mats[t.Index];
                if (!Stock.ContainsKey(m)) Stock[m] = m.color;
                m.color = stock ? Stock[m] : c;
            }
            return true;
        }
    }
}
