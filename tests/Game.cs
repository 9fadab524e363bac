// Runs every test through the example host's path: one Core per process, as the loader keeps it.
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppFishNet;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RVRepairVan.Tests;

internal static class Game
{
    /// <summary>A fresh save, loaded into the Main scene.</summary>
    internal static string Fresh()
    {
        string save = Host.NewSaveFolder("test");
        Host.LoadMain(save);
        Host.Frames(2);
        return save;
    }

    /// <summary>A save folder holding these RepairSave files (name without .json, text), loaded.</summary>
    internal static string Load(params (string name, string json)[] files)
    {
        string save = Host.NewSaveFolder("saved");
        string folder = Path.GetDirectoryName(StateFile(save));
        Directory.CreateDirectory(folder);
        foreach (var (name, json) in files) File.WriteAllText(Path.Combine(folder, name + ".json"), json);
        Host.LoadMain(save);
        Host.Frames(2);
        return save;
    }

    /// <summary>A loaded save with the RV repaired and the repair questline over.</summary>
    internal static string Repaired(int upgrades = 0) =>
        Load(("rv_state", "{\"Format\":2,\"Repaired\":true,\"Stage\":2,\"Upgrades\":" + upgrades + "}"));

    /// <summary>Sets one of the mod's preferences, as an edit of the preferences file would.</summary>
    internal static void Pref<T>(string field, T value) =>
        ((MelonPreferences_Entry<T>)typeof(Config.RVRepairVanPreferences)
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Value = value;

    /// <summary>This process plays the host of a game with a joiner.</summary>
    internal static void AsHost() { InstanceFinder.IsServer = true; InstanceFinder.ClientCount = 2; }

    /// <summary>This process plays a joiner of an online game.</summary>
    internal static void AsJoiner() { _carried = System.Math.Max(_carried, Broadcasts.Sent.Count); InstanceFinder.IsServer = false; InstanceFinder.IsClient = true; }

    /// <summary>The in-process transport: hands every message sent since the last call to the other side, a frame each.</summary>
    internal static void Carry()
    {
        for (int i = _carried; i < Broadcasts.Sent.Count; i++)
        {
            var m = Broadcasts.Sent[i];
            if (m.ToServer) AsHost(); else AsJoiner();
            Broadcasts.Deliver(m.Channel, m.Bytes);
            Host.Frames(1);
        }
        _carried = Broadcasts.Sent.Count;
    }

    private static int _carried;

    /// <summary>A player in the game with this network id, standing at the point.</summary>
    internal static Player Player(int id, Vector3 at)
    {
        var player = new GameObject("Player " + id).AddComponent<Player>();
        player.NetworkObject = player.gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();
        player.NetworkObject.ObjectId = id;
        player.transform.position = at;
        Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Add(player);
        return player;
    }

    /// <summary>Back to a game of one, with the test's players gone.</summary>
    internal static void Offline()
    {
        InstanceFinder.IsServer = true; InstanceFinder.IsClient = true; InstanceFinder.ClientCount = 1;
        Il2CppScheduleOne.PlayerScripts.Player.Local = null;
        Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Clear();
        PlayerMovement.Instance = null;
    }

    /// <summary>The local player holds a battery.</summary>
    internal static PlayerInventory HoldBattery()
    {
        var inventory = new GameObject("Inventory").AddComponent<PlayerInventory>();
        PlayerInventory.Instance = inventory;
        inventory.equippedSlot = new Il2CppScheduleOne.ItemFramework.ItemSlot { ItemInstance = new Il2CppScheduleOne.ItemFramework.ItemInstance { ID = "battery" } };
        return inventory;
    }

    /// <summary>The local player uses the RV's roof hatch prompt.</summary>
    internal static void UseHatch() =>
        RVManager.Model.Find("rv/Main/RVRepairVan_HatchPrompt").GetComponent<Il2CppScheduleOne.Interaction.InteractableObject>().StartInteract();

    /// <summary>The colour on the RV shell's first material.</summary>
    internal static Color Body => RVManager.Model.Find("rv/Main").GetComponent<MeshRenderer>().sharedMaterials[0].color;

    internal static string StateFile(string save) => Path.Combine(save, "Modded", "Saveables", "RepairSave", "rv_state.json");

    internal static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));
}
