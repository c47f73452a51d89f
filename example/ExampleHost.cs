// The example host: does the host's part and no more. It loads the plugin as BepInEx does, raises Jotunn's
// vanilla-prefabs event, loads a world (scene, items, local player, camera) and runs commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using MovingPlatform;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Holds the loaded plugin and the player. Start must run first, because Run, Frames and State use
/// the Player and the scene objects that Start creates.
/// </summary>
public class ExampleHost
{
    /// <summary>
    /// Each simulated frame advances 1/60 s. The walk and wait commands convert distances and
    /// seconds into frame counts with this value.
    /// </summary>
    private const float FrameTime = 1f / 60f;
    public BaseUnityPlugin Plugin { get; private set; }
    public Player Player { get; private set; }

    public static void Main(string[] args)
    {
        // BepInEx config and plugin folders are placed beneath example/run under the current
        // directory.
        var host = Start(Path.Combine(Directory.GetCurrentDirectory(), "example", "run"));
        // Commands come from the file named by the first argument, or else from standard input,
        // one command per line.
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            // Text after '#' is dropped, so "goto 0 1 0 # start" runs "goto 0 1 0". Blank lines
            // and lines that hold only a comment are skipped.
            string command = line.Split('#')[0].Trim();
            if (command.Length > 0) Console.WriteLine("> " + command + "\n" + host.Run(command));
        }
    }

    /// <summary>Loads the plugin, registers its pieces and loads a world; BepInEx's folders go under <paramref name="root"/>.</summary>
    public static ExampleHost Start(string root)
    {
        // The paths are set before any plugin type is loaded, so everything loaded afterwards sees
        // folders under root.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        var host = new ExampleHost();
        Assembly plugin = Assembly.Load(new AssemblyName("MovingPlatform"));
        // Every type marked with BepInPlugin is loaded. If there are several, Plugin keeps the
        // last one loaded.
        foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            host.Plugin = Chainloader.LoadPlugin(type);

        // ZNetScene and ObjectDB exist before the vanilla-prefabs event is raised, so handlers of
        // that event can find them.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        PrefabManager.InvokeVanillaPrefabsAvailable();

        var player = new GameObject("Player") { tag = "Player" };
        // The capsule's centre is raised by one unit.
        player.AddComponent<CapsuleCollider>().center = Vector3.up;
        player.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
        host.Player = player.AddComponent<Player>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        Localization.instance.SetLanguage("English");
        // One frame is run so the newly created components are updated once before the first
        // command.
        host.Frames(1);
        return host;
    }

    /// <summary>
    /// Runs count frames through EngineLoop, each FrameTime long. A count of zero or less runs
    /// none.
    /// </summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame(FrameTime);
    }

    /// <summary>
    /// Reads three consecutive tokens, starting at index at, as x, y and z. For example, "goto 1
    /// 2.5 -3" gives (1, 2.5, -3). The invariant culture makes '.' the decimal separator on every
    /// locale.
    /// </summary>
    private static Vector3 Point(string[] a, int at) => new Vector3(F(a[at]), F(a[at + 1]), F(a[at + 2]));
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs one command and says what it did.</summary>
    public string Run(string command)
    {
        // Tokens are split on spaces with empty entries dropped. rest keeps the raw text after the
        // first word and one space, so "type  hi" gives rest " hi".
        string[] a = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = command.Length > a[0].Length ? command.Substring(a[0].Length + 1) : string.Empty;
        // hover is read before the command runs, so use, hit and remove act on whatever was
        // hovered when the command started.
        GameObject hover = Player.GetHoverObject();
        switch (a[0])
        {
            case "place":
                // Puts the ghost at the given point and tries to place the piece there. On failure
                // it reports where the ghost ended up.
                Piece piece = ZNetScene.instance.GetPrefab("mp_base").GetComponent<Piece>();
                Player.SetPlacementGhost(piece, Point(a, 1));
                bool placed = Player.TryPlacePiece(piece);
                return (placed ? "placed mp_base at " : "not placed, ghost at ") + Player.GetPlacementGhostPosition();
            case "goto":
                Player.transform.position = Point(a, 1);
                Frames(1);
                return "player at " + Player.transform.position;
            case "walk":
                // Takes x and z distances. "walk 3 4" covers a distance of 5, so with a run speed
                // of 6 it runs ceil(5 / (6 / 60)) = 50 frames before the keys are released.
                var move = new Vector3(F(a[1]), 0f, F(a[2]));
                Player.SetMovementKeys(move.normalized);
                Frames(Mathf.CeilToInt(move.magnitude / (Player.m_runSpeed * FrameTime)));
                Player.SetMovementKeys(Vector3.zero);
                return "player at " + Player.transform.position;
            case "look":
                // Two frames pass before the hover is read back through Hovered.
                GameCamera.instance.SetLookTarget(Point(a, 1));
                Frames(2);
                return Hovered();
            case "use":
                bool used = Player.Interact(hover, false, false);
                Frames(1);
                return (used ? "used " : "nothing to use on ") + (hover != null ? hover.name : "nothing");
            case "click":
                // If there are exactly two tokens and the first parses as a number, the tokens are
                // screen coordinates. Otherwise rest is matched against the text of non-label
                // controls from the last frame, and the centre of the first match is clicked. No
                // match gives (-1, -1).
                Vector2 at = a.Length == 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    ? new Vector2(x, F(a[2]))
                    : HostInput.LastFrame.Where(c => c.Text == rest && c.Kind != ControlKind.Label).Select(c => c.Rect.center)
                        .DefaultIfEmpty(new Vector2(-1f, -1f)).First();
                HostInput.Click(at.x, at.y);
                Frames(1);
                return "clicked at " + at;
            case "type":
                HostInput.Type(rest);
                Frames(1);
                return "typed \"" + rest + "\"";
            case "key":
                // The argument must be a KeyCode member name, for example "key Escape".
                HostInput.Key((KeyCode)Enum.Parse(typeof(KeyCode), a[1]));
                Frames(1);
                return "pressed " + a[1];
            case "screen":
                // Lists the controls recorded in the last frame without advancing time.
                return string.Join("\n", HostInput.LastFrame.Select(c => c.ToString()));
            case "set":
                // The form is "Section.Key value…". The remaining tokens are rejoined with single
                // spaces, and a missing value sets an empty string. BoxedValue is read back so the
                // output shows the value as parsed.
                string[] entry = a[1].Split('.');
                Plugin.Config[entry[0], entry[1]].SetSerializedValue(a.Length > 2 ? string.Join(" ", a.Skip(2)) : "");
                Frames(1);
                return a[1] + " = " + Plugin.Config[entry[0], entry[1]].BoxedValue;
            case "lang":
                Localization.instance.SetLanguage(a[1]);
                Frames(1);
                return "language " + a[1];
            case "shift":
                // "on" holds left shift until another shift command; any other argument releases
                // it. No frame is run.
                Keyboard.current.leftShiftKey.SetHeld(a[1] == "on");
                return "shift " + a[1];
            case "hit":
                // The WearNTear is searched for from the hovered object upward through its
                // parents.
                WearNTear wnt = hover != null ? hover.GetComponentInParent<WearNTear>() : null;
                if (wnt == null) return "nothing to hit";
                wnt.ApplyDamage(F(a[1]));
                Frames(1);
                // The Unity bool conversion on wnt is false once the object is destroyed, so
                // "broken" is reported when the damage destroyed the piece.
                return wnt ? "health " + wnt.GetHealthPercentage().ToString("P0", CultureInfo.InvariantCulture) : "broken";
            case "remove":
                bool removed = Player.RemovePiece();
                Frames(1);
                return removed ? "removed " + hover.name : "nothing removed";
            case "wait":
                // Seconds are rounded to whole frames, so "wait 0.5" runs 30 frames.
                int frames = Mathf.RoundToInt(F(a[1]) / FrameTime);
                Frames(frames);
                return "waited " + frames + " frames";
            case "state":
                return State();
            default:
                return "unknown command " + a[0];
        }
    }

    /// <summary>
    /// Reads the hover again after frames have passed, unlike the value captured at the start of
    /// Run. The hover text comes from the nearest Hoverable in the object or its parents.
    /// </summary>
    private string Hovered()
    {
        GameObject hover = Player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        return "hovering " + (hover != null ? hover.name : "nothing") + (hoverable != null ? ": " + hoverable.GetHoverText() : "");
    }

    /// <summary>Pads, plates, the player, the time scale and the cursor.</summary>
    public string State()
    {
        var s = new StringBuilder();
        // Null entries are filtered out. Each pad's index in this list is the number printed as
        // "pad N", and plates name their pad by the same index, or -1 when it is not in the list.
        var pads = PadBehaviour.All.Where(p => p != null).ToList();
        foreach (PadBehaviour pad in pads)
        {
            // The beam state comes from whether hole_fx is active, its direction from the sign of
            // the beam's up.y, and the light state from the first Light under hole_fx, inactive
            // ones included.
            Transform fx = pad.transform.Find("hole_fx");
            Light light = fx.GetComponentInChildren<Light>(true);
            Material ring = pad.transform.Find("ring").GetComponent<Renderer>().sharedMaterial;
            s.AppendLine($"pad {pads.IndexOf(pad)} at {pad.transform.position} pair \"{pad.GetPairName()}\" step {pad.GetStep()} " +
                $"{(pad.IsUp ? "up" : "down")} beam {(fx.gameObject.activeSelf ? "on" : "off")} " +
                $"{(fx.Find("beam").up.y > 0f ? "up" : "down")} light {(light.enabled ? "on" : "off")} ring {ring.mainTexture?.name}");
        }
        // The icon name is printed only while the icon renderer is enabled. The text is printed
        // only while its object is active.
        foreach (PlateBehaviour plate in PadRegistry.AllPlates.Where(p => p != null))
        {
            TextMesh text = plate.GetComponentInChildren<TextMesh>(true);
            Renderer icon = plate.transform.Find("plate_icon").GetComponent<Renderer>();
            s.AppendLine($"plate {plate.name} at {plate.transform.position} pad {pads.IndexOf(plate.CurrentPad)} " +
                $"icon {(icon.enabled ? "\"" + plate.CurrentPad.GetIconName() + "\"" : "none")} text \"{(text.gameObject.activeSelf ? text.text : "")}\"");
        }
        // "on" names the transform the player is parented to, or "nothing" when it has no parent.
        s.AppendLine($"player at {Player.transform.position} on {(Player.transform.parent != null ? Player.transform.parent.name : "nothing")} dead {Player.IsDead()}");
        s.Append($"timeScale {Time.timeScale} cursor {(Cursor.visible ? "visible" : "hidden")} {Cursor.lockState}");
        return s.ToString();
    }
}
