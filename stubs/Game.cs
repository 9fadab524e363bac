// Stand-in for the game's own types (Il2CppScheduleOne.*) that the mod calls: plain objects on the
// UnityEngine stand-in with the members the mod uses. Methods that the mod's Harmony patches target
// are real, non-inlined methods so the patches run when they are called.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T> { public static T Instance { get; set; } }
    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T> { public static T Instance { get; set; } }
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T> { public static T Instance { get; set; } }
}
namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        /// <summary>Stand-in only: the game minutes since the save began.</summary>
        public int TotalMinutes;
        public int GetTotalMinSum() => TotalMinutes;
    }
}
namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public string LoadedGameFolderPath { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueLoadRequest(object request) { LastRequest = request; Quests.Quest.Quests.Clear(); Loading?.Invoke(LoadedGameFolderPath); }
        /// <summary>Stand-in only: the load itself (S1API reads its saveables from the folder); the last save's quests go.</summary>
        public static event Action<string> Loading;
        public object LastRequest;
    }
    public class SaveManager : DevUtilities.Singleton<SaveManager>
    {
        public int Saves;
        /// <summary>Stand-in only: what a save does beyond counting it (the host writes the saveables).</summary>
        public static event Action Saving;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() { Saves++; Saving?.Invoke(); }
    }
}
namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : DevUtilities.NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public static string FormatAmount(float amount, bool showDecimals = false, bool includeColor = false) =>
            "$" + (showDecimals ? amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : Mathf.RoundToInt(amount).ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
    }
}
