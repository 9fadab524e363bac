// The example host: does MelonLoader's part for the mod and no more - creates Core, applies the
// mod's Harmony patches, calls it at start, on a scene load and on every frame. The scene it
// loads is the least the mod looks for: the RV property with its map marker and its model (shell,
// roof hatch, tyres, step, steering wheel, cab chairs, interior parts), a save intercom, Marco and
// the game's managers.
using System.IO;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Example;

public static class Host
{
    public static Core Mod { get; private set; }

    /// <summary>What the loader does at start; once a process, as the loader does.</summary>
    public static Core Start()
    {
        if (Mod != null) return Mod;
        Mod = new Core();
        Mod.HarmonyInstance.PatchAll(typeof(Core).Assembly);
        Mod.OnInitializeMelon();
        return Mod;
    }

    /// <summary>Loads the save in the folder and then the Main scene, unloading the scene before.</summary>
    public static void LoadMain(string saveFolder)
    {
        Start();
        if (LoadManager.Instance != null)
        {
            Mod.OnSceneWasUnloaded(1, Core.MainScene);
            GameObject.DestroyAll();
        }
        BuildScene();
        LoadManager.Instance.LoadedGameFolderPath = saveFolder;
        LoadManager.Instance.QueueLoadRequest(saveFolder);
        Mod.OnSceneWasLoaded(1, Core.MainScene);
    }

    private static void BuildScene()
    {
        var managers = new GameObject("Managers");
        TimeManager.Instance = managers.AddComponent<TimeManager>();
        LoadManager.Instance = managers.AddComponent<LoadManager>();
        SaveManager.Instance = managers.AddComponent<SaveManager>();
        MoneyManager.Instance = managers.AddComponent<MoneyManager>();
        VehicleManager.Instance = managers.AddComponent<VehicleManager>();

        var rv = new GameObject("RV").AddComponent<RV>();
        rv.PropertyCode = "rv";
        rv.transform.position = new Vector3(10f, 0f, 20f);
        var model = new GameObject("RVModel").transform;
        model.SetParent(rv.transform, false);
        var inner = new GameObject("rv").transform;
        inner.SetParent(model, false);
        var main = new GameObject("Main");
        main.transform.SetParent(inner, false);
        var body = new Material(Shader.Find("Lit")) { name = "rv_Main mat" };
        body.SetTexture("_BaseMap", Striped(16));
        var shell = main.AddComponent<MeshRenderer>();
        shell.sharedMaterials = new[] { body };
        // The shell's mesh, 2.4 m wide, 6 m long and 2.6 m tall; rv/Main's z points up and its -y ahead.
        main.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        main.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "rv_Main", bounds = new Bounds(new Vector3(0f, 0f, 1.3f), new Vector3(2.4f, 6f, 2.6f)) };

        // The door step and the steering wheel, static-batched (the shell is not); the cab chairs and the
        // interior parts under rv/Main/Interior, each a plain box (centre and size in rv/Main's space).
        Batch(Box("Steps", main.transform, new Vector3(1.4f, -1f, 0.25f), new Vector3(0.3f, 0.6f, 0.2f)));
        Batch(Box("SteeringWheel", main.transform, new Vector3(-0.5f, -2.5f, 1.2f), new Vector3(0.4f, 0.05f, 0.4f)));
        var interior = new GameObject("Interior").transform;
        interior.SetParent(main.transform, false);
        foreach (var (name, at, size) in new[]
        {
            ("Chair", new Vector3(-0.5f, -1.9f, 0.5f), new Vector3(0.5f, 0.5f, 1f)),
            ("Chair (1)", new Vector3(0.5f, -1.9f, 0.5f), new Vector3(0.5f, 0.5f, 1f)),
            ("Bed", new Vector3(0f, 2.2f, 0.25f), new Vector3(1.8f, 1.4f, 0.5f)),
            ("Kitchen", new Vector3(0.9f, 0.5f, 0.45f), new Vector3(0.5f, 1.5f, 0.9f)),
            ("UpperCabinets", new Vector3(0.95f, 0.5f, 1.9f), new Vector3(0.4f, 1.5f, 0.5f)),
            ("LowerCabinets", new Vector3(-0.95f, 0.5f, 0.4f), new Vector3(0.4f, 1.5f, 0.8f)),
            ("BedroomWall", new Vector3(0f, 1.4f, 1.1f), new Vector3(2.2f, 0.05f, 2.2f)),
            ("CabWall", new Vector3(0.7f, -1.5f, 1.1f), new Vector3(0.8f, 0.05f, 2.2f)),
            ("BedsideTable", new Vector3(0.8f, 1.7f, 0.3f), new Vector3(0.4f, 0.4f, 0.6f)),
            ("Decor", new Vector3(-0.9f, -0.5f, 1.5f), new Vector3(0.2f, 0.3f, 0.3f)),
        })
            Box(name, interior, at, size);

        // The roof hatch: a lid propped open 35 degrees on the roof panel, drawn by the static batch.
        var roof = new GameObject("RoofPanel").transform;
        roof.SetParent(main.transform, false);
        roof.localPosition = new Vector3(0f, 0f, 2.5f);
        roof.gameObject.AddComponent<BoxCollider>().size = new Vector3(2.4f, 6f, 0.05f);
        var hatch = new GameObject("Hatch");
        hatch.transform.SetParent(roof, false);
        hatch.transform.localRotation = Quaternion.Euler(-35f, 0f, 0f);
        hatch.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.8f, 0.04f);
        hatch.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Hatch" };
        var lid = hatch.AddComponent<MeshRenderer>();
        lid.sharedMaterials = new[] { new Material(Shader.Find("Lit")) { name = "rv_Hatch mat" } };
        lid.isPartOfStaticBatch = true;

        // The tyres, a metre across, at the corners under the body.
        foreach (var (x, z) in new[] { (-1f, 2.2f), (1f, 2.2f), (-1f, -2.2f), (1f, -2.2f) })
        {
            var tyre = new GameObject("Wheel" + (z > 0 ? "F" : "R") + (x < 0 ? "L" : "R"));
            tyre.transform.SetParent(inner, false);
            tyre.transform.localPosition = new Vector3(x, 0.5f, z);
            tyre.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Tyre", bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 1f, 1f)) };
            tyre.AddComponent<MeshRenderer>();
        }
        rv.gameObject.AddComponent<Il2CppScheduleOne.Map.POI>();

        new GameObject("SaveIntercom").AddComponent<SavePoint>();

        var marco = new GameObject("Marco").AddComponent<Marco>();
        marco.ID = "marco_baron";
        marco.transform.position = new Vector3(-5f, 0f, 3f);
    }

    /// <summary>A plain part: a box of the size, centred at the local point.</summary>
    private static MeshRenderer Box(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        var r = part.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { new Material(Shader.Find("Lit")) { name = name + " mat" } };
        return r;
    }

    /// <summary>Static-batched as the game's RV fittings are; the stand-in batches a part in its own space.</summary>
    private static void Batch(Renderer r)
    {
        r.isPartOfStaticBatch = true;
        r.staticBatchRootTransform = r.transform;
    }

    /// <summary>The shell's texture: grey, with a green stripe across its middle half.</summary>
    private static Texture2D Striped(int size)
    {
        var pixels = new Color32[size * size];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = i / size >= size / 4 && i / size < size * 3 / 4 ? new Color32(40, 160, 40, 255) : new Color32(128, 128, 128, 255);
        var texture = new Texture2D(size, size) { name = "rv_Main" };
        texture.SetPixels32(pixels);
        return texture;
    }

    /// <summary>Runs frames as the engine does: fixed step, update (the local player's movement first), coroutines, late update.</summary>
    public static void Frames(int count, int gameMinutesPerFrame = 0)
    {
        for (int i = 0; i < count; i++)
        {
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Time.frameCount++;
            if (TimeManager.Instance != null) TimeManager.Instance.TotalMinutes += gameMinutesPerFrame;
            Mod.OnFixedUpdate();
            if (PlayerMovement.Instance != null) PlayerMovement.Instance.Update();
            Mod.OnUpdate();
            MelonCoroutines.Tick();
            Mod.OnLateUpdate();
        }
    }

    /// <summary>The game's save: the saveables write to the loaded folder.</summary>
    public static void Save() => SaveManager.Instance.Save();

    public static string NewSaveFolder(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "rvrepairvan", name + "_" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }
}
