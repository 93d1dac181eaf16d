// The host's part, played here in place of the game and its mod loader: it loads the built plugin
// as the loader does, builds a small world from a scene file, runs frames and prints what happened.
// It holds no logic of the plugin's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Branedor.Sulfur.DeadeyeInstinct;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public static class Program
{
    /// <summary>
    /// Takes the scene file and an optional game folder, which defaults to the working directory
    /// and whose BepInEx/config receives the plugin's settings file. Returns 2 with no scene file
    /// and 0 otherwise, even when some scene lines failed, since Run reports those and goes on.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <scene file> [game folder]");
            return 2;
        }
        var scene = new Scene(args.Length > 1 ? args[1] : Directory.GetCurrentDirectory());
        scene.Run(File.ReadAllLines(args[0]));
        return 0;
    }
}

/// <summary>The game's world and the loader's start, driven by scene commands.</summary>
public sealed class Scene
{
    /// <summary>
    /// Walls go on layer 8, which the game's geometry mask set in Load covers as 1 &lt;&lt; 8 =
    /// 256; NPC bodies and hit planes go on layer 9, outside that mask.
    /// </summary>
    private const int GeometryLayer = 8, UnitLayer = 9;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private readonly string gameFolder;
    private readonly List<GameObject> objects = new List<GameObject>();
    private readonly Dictionary<string, Npc> npcs = new Dictionary<string, Npc>();
    private readonly HashSet<ButtonControl> heldButtons = new HashSet<ButtonControl>();
    /// <summary>
    /// Every NPC's shapes in the order given, kept so that each shape command can rebuild the whole
    /// hitbox collider set from the start.
    /// </summary>
    private readonly Dictionary<Npc, List<(Hitmesh.Data data, float2[] vertices)>> shapes = new Dictionary<Npc, List<(Hitmesh.Data, float2[])>>();
    private List<BaseUnityPlugin> plugins;
    private GameManager game;
    private AsyncAssetLoading loading;
    private ExtendedCameraController controller;
    private InputReader reader;
    private AimAssist aimAssist;
    private Weapon weapon;
    private GameObject textField;
    private Vector3 playerStart;
    /// <summary>
    /// started turns true after the first frames command; before that, a language command only sets
    /// the code and raises no change.
    /// </summary>
    private bool gamepad, started;
    /// <summary>
    /// The last look and move vectors, kept so that Apply always sends gamepad, look and move
    /// together.
    /// </summary>
    private Vector2 look, move;

    public Scene(string gameFolder) { this.gameFolder = gameFolder; }

    public void Run(IEnumerable<string> lines)
    {
        Load();
        int number = 0;
        foreach (string line in lines)
        {
            number++;
            // Anything after a # is dropped, so 'npc a 0 0 5 # front' runs as 'npc a 0 0 5'; lines
            // left empty are skipped but still counted, so error messages give the file's own line
            // numbers.
            string text = line.Split('#')[0].Trim();
            if (text.Length == 0) continue;
            // A null separator splits on any run of whitespace. Only the four caught exception
            // kinds are reported and skipped; any other leaves Run at once, and Unload is not
            // reached.
            try { Execute(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception failure) when (failure is FormatException || failure is ArgumentException || failure is IndexOutOfRangeException || failure is KeyNotFoundException)
            {
                Console.WriteLine("error: line " + number + " '" + text + "': " + failure.Message);
            }
        }
        Unload();
    }

    /// <summary>The loader starts the plugin, then the game builds its managers and the player.</summary>
    public void Load()
    {
        // The language is set before the plugin starts, so the plugin sees English from its first
        // moment.
        I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
        // The plugin file is taken from the folder the host itself runs from.
        plugins = Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "Branedor.Sulfur.DeadeyeInstinct.dll"), gameFolder);
        game = Create("GameManager").AddComponent<GameManager>();
        game.geometryLayer = 1 << GeometryLayer;
        loading = Create("AsyncAssetLoading").AddComponent<AsyncAssetLoading>();
        EventSystem.current = Create("EventSystem").AddComponent<EventSystem>();
        GameObject player = Create("Player");
        controller = player.AddComponent<ExtendedCameraController>();
        GameObject view = Create("Camera");
        view.transform.SetParent(player.transform, false);
        Camera camera = view.AddComponent<Camera>();
        reader = player.AddComponent<InputReader>();
        aimAssist = player.AddComponent<AimAssist>();
        aimAssist.Setup(camera);
        // The reader gets the controller and the aim assist, which was handed the player's child
        // camera on the line before.
        reader.Setup(controller, aimAssist);
        weapon = player.AddComponent<Weapon>();
        player.AddComponent<CameraRecoil>().Setup(controller);
        // Sends the starting input: no gamepad, and zero look and move.
        Apply();
    }

    /// <summary>The game quits: the plugins are destroyed first, as the loader's objects are.</summary>
    public void Unload()
    {
        foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
        foreach (GameObject created in objects) UnityEngine.Object.Destroy(created);
        // Every button that was ever held is released here, including ones a later hold off
        // already let go, so no key stays down on Keyboard.current or Mouse.current.
        foreach (ButtonControl held in heldButtons) held.Hold(false);
        EventSystem.current = null;
    }

    private void Execute(string[] word)
    {
        switch (word[0])
        {
            case "language":
                I2.Loc.LocalizationManager.CurrentLanguageCode = word[1];
                if (started) loading.RaiseLanguageChange();
                break;
            // Only the exact words play and menu are taken; anything else becomes a reported line
            // error.
            case "state": game.gameState = word[1] == "play" ? GameState.InPlay : word[1] == "menu" ? GameState.InMenu : throw new FormatException("play or menu"); break;
            case "lock":
                // Lock names match the enum ignoring case; an unknown name throws
                // ArgumentException, which Run reports.
                var playerLock = Enum.Parse<GameManager.PlayerLocks>(word[1], true);
                if (On(word[2])) game.Locks.Add(playerLock); else game.Locks.Remove(playerLock);
                break;
            case "player":
                // Syntax: player x y z yaw pitch. The position is also stored as playerStart,
                // which each later npc line uses to turn its hit plane, so it only affects NPCs
                // added after it.
                playerStart = controller.transform.position = new Vector3(Number(word[1]), Number(word[2]), Number(word[3]));
                // The fifth word, yaw, goes to the Y angle and the sixth, pitch, to the X angle.
                controller.transform.localEulerAngles = new Vector3(Number(word[5]), Number(word[4]), 0f);
                break;
            // Each input command sends the whole input again through Apply.
            case "gamepad": gamepad = On(word[1]); Apply(); break;
            case "look": look = new Vector2(Number(word[1]), Number(word[2])); Apply(); break;
            case "move": move = new Vector2(Number(word[1]), Number(word[2])); Apply(); break;
            case "weapon": weapon.IsFullAutoEnabled = word[1] == "auto" ? true : word[1] == "semi" ? false : throw new FormatException("auto or semi"); break;
            case "reload": weapon.isReloading = On(word[1]); break;
            case "npc": AddNpc(word); break;
            case "shape": AddShape(word); break;
            case "wall":
                GameObject wall = Create("Wall");
                wall.layer = GeometryLayer;
                wall.transform.position = new Vector3(Number(word[1]), Number(word[2]), Number(word[3]));
                wall.AddComponent<BoxCollider>().size = new Vector3(Number(word[4]), Number(word[5]), Number(word[6]));
                break;
            case "typing":
                // The text field is made on the first typing command and reused after that.
                if (textField == null) { textField = Create("TextField"); textField.AddComponent<TMP_InputField>(); }
                textField.GetComponent<TMP_InputField>().isFocused = On(word[1]);
                // Turning typing off also clears the event system's selected object.
                EventSystem.current.currentSelectedGameObject = On(word[1]) ? textField : null;
                break;
            case "press": Button(word[1]).Press(); break;
            case "hold":
                ButtonControl button = Button(word[1]);
                button.Hold(On(word[2]));
                // Remembered so that Unload can release it.
                heldButtons.Add(button);
                break;
            case "frames":
                int count = int.Parse(word[1], Invariant);
                // Each step advances 1/60 s, so 'frames 30' runs half a second; the status line is
                // printed once, after the last step.
                for (int i = 0; i < count; i++) FrameLoop.Step(1f / 60f);
                started = true;
                Console.WriteLine(Status());
                break;
            default: throw new FormatException("unknown command");
        }
    }

    private void AddNpc(string[] word)
    {
        // Syntax: npc name x y z, then optionally health and maximum health, then flags.
        GameObject body = Create(word[1]);
        body.layer = UnitLayer;
        body.transform.position = new Vector3(Number(word[2]), Number(word[3]), Number(word[4]));
        Npc npc = body.AddComponent<Npc>();
        int next = 5;
        // Health and maximum are read only when there are at least seven words and the sixth
        // parses as a number: 'npc a 0 0 5 20 100 dead' sets 20 of 100 and reads flags from the
        // eighth word on. 'npc a 0 0 5 20' has six words, so 20 is taken as a flag and fails.
        // Without the pair, the maximum is set to the NPC's own starting health.
        if (word.Length > 6 && float.TryParse(word[5], NumberStyles.Float, Invariant, out float health))
        {
            npc.health = health;
            npc.Stats.Values[EntityAttributes.MaxHealth] = Number(word[6]);
            next = 7;
        }
        else npc.Stats.Values[EntityAttributes.MaxHealth] = npc.health;
        foreach (string flag in word.Skip(next))
        {
            switch (flag)
            {
                case "friendly": npc.faction = FactionIds.Player; break;
                case "protected": npc.IsProtectedNpc = true; break;
                case "invisible": npc.isInvisible = true; break;
                case "invulnerable": npc.isInvulnerable = true; break;
                case "dead": npc.UnitState = UnitState.Dead; break;
                default: throw new FormatException("unknown flag " + flag);
            }
        }
        var box = body.AddComponent<BoxCollider>();
        // The 1.8 m tall box is lifted by half its height, 0.9, so it reaches from the feet to the
        // top of the head.
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.8f, 1.8f, 0.8f);
        npc.mainCollider = box;
        // The hit plane stands upright through the NPC, facing the player's start.
        GameObject plane = Create(word[1] + " hitmesh");
        plane.layer = UnitLayer;
        plane.transform.position = body.transform.position;
        Vector3 away = body.transform.position - playerStart;
        // The yaw is atan2 of the x and z offsets from the player's start: an NPC at (5, 0, 5)
        // with the player started at the origin gives 45 degrees.
        plane.transform.localEulerAngles = new Vector3(0f, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, 0f);
        var planeBox = plane.AddComponent<BoxCollider>();
        planeBox.center = box.center;
        planeBox.size = box.size;
        npc.hitmesh = plane.AddComponent<Hitmesh>();
        // The plane's box serves as both the hitmesh's collider and the NPC's own hitmesh
        // collider.
        npc.hitmesh.hitmeshCollider = npc.hitmeshCollider = planeBox;
        // A repeated name replaces only this lookup; the earlier NPC stays in the world, in shapes
        // and in the live list.
        npcs[word[1]] = npc;
        shapes[npc] = new List<(Hitmesh.Data, float2[])>();
        game.aliveNpcs.Add(npc);
    }

    /// <summary>Each shape change loads a new set of hitbox colliders, as a new level would.</summary>
    private void AddShape(string[] word)
    {
        // Syntax: shape npc part multiplier, then the corners as x y pairs, three pairs to a
        // triangle.
        Npc npc = npcs[word[1]];
        var part = Enum.Parse<HitboxColliders.Parts>(word[2], true);
        float[] corners = word.Skip(4).Select(Number).ToArray();
        // The corner count must be a non-zero multiple of 6; seven numbers fail, and so do none.
        if (corners.Length < 6 || corners.Length % 6 != 0) throw new FormatException("shapes are whole triangles");
        var list = shapes[npc];
        // The index counts this NPC's earlier shapes of the same part, so a second Head shape gets
        // index 1.
        var id = new HitboxColliders.ShapeId(part, list.Count(s => s.data.shapeId.part == part));
        var vertices = Enumerable.Range(0, corners.Length / 2).Select(i => new float2(corners[2 * i], corners[2 * i + 1])).ToArray();
        list.Add((new Hitmesh.Data { shapeId = id, multiplier = Number(word[3]) }, vertices));
        var frames = new List<HitboxColliders.Frame>();
        var all = new List<float2>();
        // Only NPCs with shapes get a frame; each hitmesh is pointed at its frame's position in
        // the list and given its shape data again.
        foreach (var pair in shapes.Where(p => p.Value.Count > 0))
        {
            pair.Key.hitmesh.hitboxFrameIndex = frames.Count;
            pair.Key.hitmesh.hitShapes = pair.Value.Select(s => s.data).ToArray();
            // All vertices share one list, and each shape records where its own run starts and how
            // long it is: a three-vertex shape followed by a six-vertex shape gets index 0, length
            // 3 and then index 3, length 6.
            frames.Add(new HitboxColliders.Frame { shapes = pair.Value.Select(s => new HitboxColliders.Shape { shapeId = s.data.shapeId, index = all.AddRangeAt(s.vertices), length = s.vertices.Length }).ToArray() });
        }
        // The whole collider set is replaced with new native arrays on every shape command.
        loading.loadedHitboxColliders = new HitboxColliders { runtimeHitmeshData = new NativeArray<HitboxColliders.Frame>(frames.ToArray()), runtimeVertexData = new NativeArray<float2>(all.ToArray()) };
    }

    private string Status()
    {
        Transform view = controller.transform;
        var state = HardLockController.CurrentState;
        // Counts only active line renderers that hold points.
        var lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.isActiveAndEnabled && l.positionCount > 0).ToArray();
        return string.Format(Invariant, "frame {0}: yaw {1:0.00} pitch {2:0.00} | tracked {3} | lock {4} | trigger {5} | shots {6} | labels [{7}] | lines {8}{9}",
            Time.frameCount, view.localEulerAngles.y, view.localEulerAngles.x,
            aimAssist.TrackedTarget != null ? aimAssist.TrackedTarget.name : "none",
            state.HasTarget && state.Target != null ? state.Target.name + (state.IsAligned ? " aligned" : " not aligned") : "none",
            weapon.TriggerDown ? "down" : "up", weapon.ShotsFired, string.Join(", ", GUI.Labels), lines.Length,
            lines.Length > 0 ? " " + string.Join(",", lines.Select(l => ColourName(l.startColor))) : "");
    }

    private static string ColourName(Color c)
    {
        // Sorts a colour by its channels in this order: green exactly 0 gives red, green exactly
        // 0.5 gives orange, otherwise blue under 0.5 gives yellow, else white; (1, 1, 0) therefore
        // reads as yellow.
        return c.g == 0f ? "red" : c.g == 0.5f ? "orange" : c.b < 0.5f ? "yellow" : "white";
    }

    private void Apply() { reader.SetInput(gamepad, look, move); }

    private GameObject Create(string name)
    {
        var created = new GameObject(name);
        // Every object made here is recorded so that Unload destroys it.
        objects.Add(created);
        return created;
    }

    /// <summary>The control behind a KeyCode name: Mouse2 to Mouse4 on the mouse, the rest on the keyboard.</summary>
    private static ButtonControl Button(string keyCode)
    {
        // Names match KeyCode ignoring case. Mouse0 and Mouse1 have no case below, so they reach
        // the keyboard lookup and fail there with a reported error.
        KeyCode code = Enum.Parse<KeyCode>(keyCode, true);
        switch (code)
        {
            case KeyCode.Mouse2: return Mouse.current.middleButton;
            case KeyCode.Mouse3: return Mouse.current.backButton;
            case KeyCode.Mouse4: return Mouse.current.forwardButton;
        }
        // Turns KeyCode spellings into Input System key names, for example Alpha1 to Digit1,
        // KeypadEnter to NumpadEnter, LeftControl to LeftCtrl and Return to Enter.
        string name = code.ToString().Replace("Alpha", "Digit").Replace("Keypad", "Numpad").Replace("Control", "Ctrl").Replace("Return", "Enter").Replace("BackQuote", "Backquote");
        return Keyboard.current[Enum.Parse<Key>(name, true)];
    }

    /// <summary>
    /// Only lowercase on and off are accepted.
    /// </summary>
    private static bool On(string word) { return word == "on" ? true : word == "off" ? false : throw new FormatException("on or off"); }
    /// <summary>
    /// The invariant culture makes the decimal mark a dot: 0.5 parses, while 0,5 throws
    /// FormatException.
    /// </summary>
    private static float Number(string word) { return float.Parse(word, NumberStyles.Float, Invariant); }
}

internal static class ListExtensions
{
    /// <summary>Appends the items and returns the index of the first.</summary>
    public static int AddRangeAt<T>(this List<T> list, IEnumerable<T> items)
    {
        // With three items already in the list and six added, returns 3.
        int start = list.Count;
        list.AddRange(items);
        return start;
    }
}
