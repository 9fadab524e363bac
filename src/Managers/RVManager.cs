using Il2CppScheduleOne.Property;
using RVRepairVan.Persistence;
using UnityEngine;
using WelteNia;

namespace RVRepairVan.Managers;

/// <summary>
/// Finds the game's RV in the scene: the property (Root) and the model under it that holds
/// "rv/Main". The model is kept once found, since it leaves the property while the RV is out.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RVManager
{
    private static RV? _rv;
    private static Transform? _model;

    /// <summary>The game's RV property, or null in a scene without it.</summary>
    internal static RV? Property
    {
        get
        {
            if (_rv == null) _rv = Object.FindObjectOfType<RV>();
            return _rv;
        }
    }

    /// <summary>The RV property's transform - the RV's home.</summary>
    internal static Transform? Root => Property != null ? Property.transform : null;

    /// <summary>The RV's model: the child of the property that holds "rv/Main".</summary>
    internal static Transform? Model
    {
        get
        {
            if (_model != null) return _model;
            Transform? root = Root;
            if (root == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.Find("rv/Main") != null) { _model = t; break; }
            return _model;
        }
    }

    /// <summary>The RV stands wrecked until the repair questline ends, or is not in the scene.</summary>
    internal static bool IsDestroyed() => Model == null || !RepairStateStore.GetRepaired();

    internal static bool TryGetPosition(out Vector3 position)
    {
        Transform? t = Model != null ? Model : Root;
        position = t != null ? t.position : Vector3.zero;
        return t != null;
    }

    internal static void Reset() { _rv = null; _model = null; }
}
