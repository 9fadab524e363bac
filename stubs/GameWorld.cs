// Stand-in for the game's world types (Il2CppScheduleOne.*): players, NPCs and employees, the
// property, grid items, interaction, items, stations, quests and save points. Plain objects on the
// UnityEngine stand-in with the members the mod uses; methods the mod patches are non-inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>As in the interop layer, a wrapper object that a System.Action converts to.</summary>
    public class UnityAction
    {
        private readonly Action _a;
        private UnityAction(Action a) { _a = a; }
        public static implicit operator UnityAction(Action a) => a == null ? null : new UnityAction(a);
        public void Invoke() => _a();
    }
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveListener(UnityAction a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var a in _calls.ToArray()) a.Invoke(); }
    }
    /// <summary>
    /// Unlike Unity's UnityEvent&lt;T&gt;, this stub has no RemoveAllListeners, so listeners can
    /// only be taken off one at a time with RemoveListener.
    /// </summary>
    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> _calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => _calls.Add(a);
        public void RemoveListener(UnityAction<T> a) => _calls.Remove(a);
        public void Invoke(T v) { foreach (var a in _calls.ToArray()) a(v); }
    }
    public delegate void UnityAction<T>(T v);
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour { public int ObjectId; }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new Il2CppSystem.Collections.Generic.List<Player>();
        public Il2CppFishNet.Object.NetworkObject NetworkObject;
        public string PlayerName = "Player";
        public Vehicles.LandVehicle CurrentVehicle;
        public Vehicles.LandVehicle LastDrivenVehicle;
    }

    public class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public bool transformOverriden;
        public Camera Camera;

        /// <summary>Moves the camera to the pose (at once in the stand-in) and holds it there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false)
        {
            transformOverriden = true;
            if (!keepParented) transform.SetParent(null, true);
            transform.SetPositionAndRotation(worldPos, rot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true) { transformOverriden = false; }
    }

    public class PlayerMovement : DevUtilities.PlayerSingleton<PlayerMovement>
    {
        /// <summary>The game's per-frame movement tick; the host calls it each frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }

    public class PlayerInventory : DevUtilities.PlayerSingleton<PlayerInventory>
    {
        public ItemFramework.ItemSlot equippedSlot;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemInstance
    {
        public string ID;
        public int Quantity = 1;
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance;
        public void ChangeQuantity(int change) { if (ItemInstance == null) return; ItemInstance.Quantity += change; if (ItemInstance.Quantity <= 0) ItemInstance = null; }
        public void ClearStoredInstance() => ItemInstance = null;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPCMovement : MonoBehaviour
    {
        public void Warp(Vector3 position) => transform.position = position;
    }

    public class NPC : MonoBehaviour
    {
        public string ID;
        public NPCMovement Movement;
        /// <summary>Stand-in only: the text messages this NPC sent the player.</summary>
        public readonly List<string> MSGConversation = new List<string>();
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : MonoBehaviour
    {
        public bool Enabled;
        public void Enable_Networked(object conn) => Enabled = true;
        public void Disable_Networked(object conn) => Enabled = false;
    }
}

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Marco : NPC
    {
        public bool Greeted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGreeted() { Greeted = true; }

        /// <summary>Marco's recovery service: puts the vehicle back on the road network.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecoverVehicle(Vehicles.LandVehicle vehicle) { vehicle?.RecoverVehicle(); }
    }
}

namespace Il2CppScheduleOne.Employees
{
    using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

    public class WaitOutsideBehaviour : Behaviour { public Transform IdlePoint; }

    public class Employee : NPCs.NPC
    {
        public Property.Property AssignedProperty;
        public int EmployeeIndex;
        public WaitOutsideBehaviour WaitOutside;
        public Behaviour MoveItemBehaviour;
        public bool WaitingOutside;
        public string NoWorkReason;

        public void SetWaitOutside(bool wait) { WaitingOutside = wait; if (WaitOutside != null) WaitOutside.Enabled = wait; }
        public void SubmitNoWorkReason(string reason, string fix, int priority = 0) => NoWorkReason = reason;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnTick() { }
    }

    public class Botanist : Employee { public Il2CppSystem.Collections.Generic.List<Behaviour> _workBehaviours = new Il2CppSystem.Collections.Generic.List<Behaviour>(); }
    public class Chemist : Employee
    {
        public Behaviour StartChemistryStationBehaviour, StartLabOvenBehaviour, FinishLabOvenBehaviour, StartCauldronBehaviour, StartMixingStationBehaviour;
    }
    public class Packager : Employee { public Behaviour PackagingBehaviour, BrickPressBehaviour; }
    public class Cleaner : Employee
    {
        public Behaviour PickUpTrashBehaviour, EmptyTrashGrabberBehaviour, BagTrashCanBehaviour, DisposeTrashBagBehaviour;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public string PropertyName = "";
        public string PropertyCode = "";
        public bool IsOwned;
        public bool ContentCullingEnabled = true;
        public bool ContentCulled;
        public Il2CppSystem.Collections.Generic.List<Employees.Employee> Employees = new Il2CppSystem.Collections.Generic.List<Employees.Employee>();
        public Transform[] EmployeeIdlePoints = new Transform[0];
        public Delivery.LoadingDock[] LoadingDocks = new Delivery.LoadingDock[0];
        public Map.POI PoI;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContentCulled(bool culled) { ContentCulled = culled; }

        public virtual bool ShouldSave() => IsOwned;
    }

    public class RV : Property
    {
        public override bool ShouldSave() => base.ShouldSave();
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public class LoadingDock : MonoBehaviour
    {
        public Vehicles.LandVehicle StaticOccupant;
        public void SetStaticOccupant(Vehicles.LandVehicle vehicle) => StaticOccupant = vehicle;
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public class Tile : MonoBehaviour { public Coordinate Coord; }
    public class Grid : MonoBehaviour
    {
        public List<Tile> Tiles = new List<Tile>();
        public Tile GetTile(Coordinate c) => Tiles.Find(t => t.Coord.x == c.x && t.Coord.y == c.y);
    }
    public class FootprintTile : MonoBehaviour { public int X, Y; }
    public class ProceduralTile : MonoBehaviour { }
    public class FootprintMatch { public ProceduralTile tile; public Coordinate coord; }
    public struct Coordinate { public int x, y; public Coordinate(int x, int y) { this.x = x; this.y = y; } }
    public class CoordinatePair { public Coordinate coord1, coord2; }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour { }

    public class GridItem : BuildableItem
    {
        public Tiles.Grid OwnerGrid;
        public Transform BuildPoint;
        public Vector2 OriginCoordinate;
        public int _rotation;
        public Il2CppSystem.Collections.Generic.List<Tiles.CoordinatePair> CoordinatePairs = new Il2CppSystem.Collections.Generic.List<Tiles.CoordinatePair>();
        public Tiles.FootprintTile OriginFootprint;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void RefreshTransform() { }
    }

    public class ProceduralGridItem : BuildableItem
    {
        public int Rotation;
        public Il2CppSystem.Collections.Generic.List<Tiles.FootprintMatch> footprintTileMatches = new Il2CppSystem.Collections.Generic.List<Tiles.FootprintMatch>();
        public List<Tiles.FootprintTile> Footprints = new List<Tiles.FootprintTile>();
        public Tiles.FootprintTile GetFootprintTile(Tiles.Coordinate coord) => Footprints.Find(f => f.X == coord.x && f.Y == coord.y);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void RefreshTransform() { }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled, Label }
        public string Message = "";
        public EInteractableState State;
        public float MaxInteractionRange = 5f;
        public bool RequiresUniqueClick;
        public UnityEvent onHovered = new UnityEvent();
        public UnityEvent onInteractStart = new UnityEvent();
        public void SetMessage(string message) => Message = message;
        public void SetInteractableState(EInteractableState state) => State = state;
        /// <summary>Stand-in only: the player presses the interact key on this object.</summary>
        public void StartInteract() => onInteractStart.Invoke();
    }
}

namespace Il2CppScheduleOne.PlayerTasks
{
    public class Draggable : MonoBehaviour
    {
        public bool IsHeld;
        public bool LocationRestrictionEnabled;
        public Vector3 Origin;
        public Rigidbody Rb;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

namespace Il2CppScheduleOne.StationFramework
{
    public class StationItem : MonoBehaviour { }

    public class PourableModule : MonoBehaviour
    {
        public Transform PourPoint;
        public float AngleFromUpToPour = 90f;
        public float NormalizedLiquidLevel;

        /// <summary>Pours while the pour point leans further from world up than the pour angle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdatePouring()
        {
            if (PourPoint != null && Vector3.Angle(Vector3.up, PourPoint.forward) > AngleFromUpToPour)
                NormalizedLiquidLevel = Math.Max(0f, NormalizedLiquidLevel - Time.deltaTime);
        }
    }
}

namespace Il2CppScheduleOne.Tools
{
    public class Fillable : MonoBehaviour { public float LiquidVolume; }

    public class ParticleCollisionDetector : MonoBehaviour
    {
        public UnityEvent<GameObject> onCollision = new UnityEvent<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnParticleCollision(GameObject other) { onCollision.Invoke(other); }
    }
}

namespace Il2CppScheduleOne.Clothing
{
    public class ClothingDefinition { public string ID; }
}

namespace Il2CppScheduleOne.Doors
{
    public class PivotDoor : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class QuestEntry
    {
        internal Quest Quest;
        public string Title;
        public EQuestState State;
        public Vector3 PoILocation;
        public NPCs.NPC PoINPC;

        public void SetState(EQuestState state, bool network = true)
        {
            State = state;
            Quest?.CheckCompletion();
        }
    }

    /// <summary>The game's quest: a title, its entries, and a state that completes once every entry has.</summary>
    public class Quest
    {
        public static readonly List<Quest> Quests = new List<Quest>();
        public string Title;
        public string Description;
        public Sprite IconPrefab;
        public EQuestState State;
        public readonly Il2CppSystem.Collections.Generic.List<QuestEntry> Entries = new Il2CppSystem.Collections.Generic.List<QuestEntry>();

        public static Quest Create(string title, string description, Sprite icon)
        {
            var q = new Quest { Title = title, Description = description, IconPrefab = icon };
            Quests.Add(q);
            return q;
        }

        /// <summary>The latest quest of that title.</summary>
        public static Quest GetQuest(string title) => Quests.FindLast(q => q.Title == title);

        public QuestEntry AddEntry(string title)
        {
            var e = new QuestEntry { Quest = this, Title = title };
            Entries.Add(e);
            return e;
        }

        public void Begin()
        {
            State = EQuestState.Active;
            if (Entries.Count > 0 && Entries.TrueForAll(e => e.State == EQuestState.Inactive)) Entries[0].State = EQuestState.Active;
        }

        public void Cancel() => State = EQuestState.Cancelled;

        internal void CheckCompletion()
        {
            if (State == EQuestState.Active && Entries.Count > 0 && Entries.TrueForAll(e => e.State == EQuestState.Completed))
                State = EQuestState.Completed;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class SavePoint : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() { SaveManager.Instance?.Save(); }
    }
}
