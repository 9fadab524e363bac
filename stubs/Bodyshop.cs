/*
 * Stand-in for the MarcosBodyshop.Api of the Marco's Bodyshop mod, which cannot be had here.
 * It keeps the categories and gates registered, the vehicle standing in each garage and the
 * garages' bays, and lets a run open a category and apply an entry as the bodyshop's menu would.
 * Prices are taken by the entries' own Apply callbacks, not here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Api
{
    public enum PriceRule { Base, ChargeAlways }

    public struct CameraShot
    {
        public Vector3 Eye, Aim;
        public float Fov;
        public CameraShot(Vector3 eye, Vector3 aim, float fov) { Eye = eye; Aim = aim; Fov = fov; }
    }

    public class BodyshopEntry
    {
        public string Id, Label, Text;
        public int Price;
        public PriceRule Rule;
        public bool Toggle;
        public Func<LandVehicle, bool> Installed, Unlocked;
        public Func<LandVehicle, string> Blocked, Apply;
        public Action<LandVehicle> Preview, EndPreview;
        public Func<LandVehicle, CameraShot?> Camera;
    }

    public class BodyshopCategory
    {
        public string Id, Label, Icon, Garage;
        public int Order;
        public Func<LandVehicle, bool> AppliesTo;
        public Func<LandVehicle, string> Note;
        public Func<LandVehicle, CameraShot?> Camera;
        public Action<LandVehicle> Entered, Left;
        public Func<LandVehicle, IEnumerable<BodyshopEntry>> Entries;
    }

    public class BodyshopBay
    {
        public string Id;
        public Vector3 Center, Size;
        public float Yaw;
        public Func<LandVehicle, Transform> ParkAt;
    }

    public class BodyshopGarage
    {
        public string Id;
        public List<BodyshopBay> Bays = new List<BodyshopBay>();
        /// <summary>Stand-in only: the vehicle standing in the garage, and the bay it stands in.</summary>
        public LandVehicle Vehicle;
        public string Bay;
    }

    public static class BodyshopApi
    {
        public static readonly List<BodyshopCategory> Categories = new List<BodyshopCategory>();
        public static readonly Dictionary<string, Func<LandVehicle, string>> Gates = new Dictionary<string, Func<LandVehicle, string>>();
        public static readonly Dictionary<string, BodyshopGarage> Garages = new Dictionary<string, BodyshopGarage>();

        public static void RegisterCategory(BodyshopCategory c)
        {
            Categories.RemoveAll(x => x.Id == c.Id);
            Categories.Add(c);
        }

        public static void Gate(string category, Func<LandVehicle, string> gate) => Gates[category] = gate;

        public static BodyshopGarage Garage(string id) => Garages.TryGetValue(id, out var g) ? g : null;

        public static LandVehicle VehicleIn(string garageId, out string bay)
        {
            var g = Garage(garageId);
            bay = g?.Bay;
            return g?.Vehicle;
        }

        /// <summary>Stand-in only: the categories the menu shows for a vehicle in a garage, in order.</summary>
        public static List<BodyshopCategory> CategoriesFor(string garageId, LandVehicle v) =>
            Categories.Where(c => c.Garage == garageId && (c.AppliesTo == null || c.AppliesTo(v))).OrderBy(c => c.Order).ToList();

        /// <summary>
        /// Stand-in only: opens a category, applies one of its entries and leaves it, as a player's
        /// pick in the menu does. Returns null when applied, else the reason shown.
        /// </summary>
        public static string Pick(LandVehicle v, string categoryId, string entryId)
        {
            var c = Categories.FirstOrDefault(x => x.Id == categoryId);
            if (c == null || (c.AppliesTo != null && !c.AppliesTo(v))) return "no such category";
            c.Entered?.Invoke(v);
            try
            {
                var e = c.Entries?.Invoke(v)?.FirstOrDefault(x => x.Id == entryId);
                if (e == null) return "no such entry";
                if (!e.Toggle && e.Installed != null && e.Installed(v)) return "installed";
                string why = e.Blocked?.Invoke(v);
                if (why != null) return why;
                return e.Apply?.Invoke(v);
            }
            finally { c.Left?.Invoke(v); }
        }
    }
}
