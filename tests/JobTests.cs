/*
 * Drives the plugin end to end through a shared host fixture: each test moves the local player,
 * issues text commands through Run, waits frames or seconds, and then checks pad, plate, panel and
 * config state. All tests in the host collection share one world, so each test builds at its own x
 * offset, away from the pads and plates of the others. Some tests put the settings they change
 * back to their earlier values, so later tests in the same world see those values.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using MovingPlatform;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One short test a job of shared/JOBS.md, each through the plugin as the example host joins it.</summary>
[Collection("host")]
public class JobTests
{
    /// <summary>
    /// xUnit hands the same fixture instance to every test class in the host collection, so world
    /// state carries over between tests.
    /// </summary>
    private readonly HostFixture _w;
    public JobTests(HostFixture fixture) => _w = fixture;

    private static Player Player => Player.m_localPlayer;

    [Fact]
    public void Load_BindsConfigPatchesAndPanel()
    {
        // Writing 9 reads back as 5, so the entry caps values above 5; it is then set to 2 so that
        // later rides run at that value.
        Assert.Equal(3f, MovingPlatformPlugin.CallRadius.Value);
        Assert.Equal("9FACFE", MovingPlatformPlugin.BeamColor.Value);
        MovingPlatformPlugin.SprintMultiplier.Value = 9f;
        Assert.Equal(5f, MovingPlatformPlugin.SprintMultiplier.Value);
        MovingPlatformPlugin.SprintMultiplier.Value = 2f;
        // Only methods whose patch owners include the plugin's Guid count, so patches made by
        // anyone else are ignored; the sorted names must be exactly these four.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(MovingPlatformPlugin.Guid));
        Assert.Equal(new[] { "TakeInput", "TryPlacePiece", "UpdateCamera", "UpdateMouseCapture" }, patched.Select(m => m.Name).OrderBy(n => n));
        Assert.NotNull(PadEditPanel.Instance);
        // Loading must also write the Chinese translation file into the user translations folder.
        Assert.True(File.Exists(Path.Combine(Lang.UserTranslationsFolderPath, "Chinese.json")));
        Assert.Equal("Moving platform pad", Lang.T("base_name"));
    }

    [Fact]
    public void Register_BuildsThePadPiece()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("mp_base");
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal("Hammer", PieceManager.Instance.GetPiece("mp_base").PieceTable);
        // Assert.Single also fails if the pad costs more than one kind of resource.
        Piece.Requirement cost = Assert.Single(piece.m_resources);
        Assert.Equal(("FineWood", 5, true), (cost.m_resItem.name, cost.m_amount, cost.m_recover));
        Assert.Equal("mp_cover", piece.m_icon.texture.name);
        Assert.False(prefab.transform.Find("new").GetComponent<Renderer>().enabled);
        Assert.Empty(prefab.GetComponentsInChildren<LODGroup>(true));
        // Passing true also counts colliders on inactive children.
        Assert.Equal(12, prefab.GetComponentsInChildren<Collider>(true).Length);
        Assert.Same(MeshFactory.BaseMesh, prefab.transform.Find("ring").GetComponent<MeshFilter>().sharedMesh);
        Assert.NotNull(prefab.transform.Find("hole_fx/beam"));
        // Enumerating a Transform yields only its direct children, so exactly 8 top-level children
        // must carry the snappoint tag.
        Assert.Equal(8, prefab.transform.Cast<Transform>().Count(t => t.CompareTag("snappoint")));
        Assert.NotNull(prefab.GetComponent<PadBehaviour>());
        var wnt = prefab.GetComponent<WearNTear>();
        Assert.Equal((300f, false), (wnt.m_health, wnt.m_noSupportWear));
        Assert.Equal((false, 0f), (piece.m_notOnWood, piece.m_spaceRequirement));
    }

    [Fact]
    public void Place_PullsAFarGhostTwoMetresAhead()
    {
        // The player stands at x 40 and asks to place at z 30, far ahead; the pad lands at z 2
        // instead, two metres from the player along the look direction.
        _w.Goto(new Vector3(40f, 0f, 0f));
        _w.Run("look 40 1.6 10");
        _w.Run("place 40 0 30");
        Assert.Equal(new Vector3(40f, 0f, 2f), PadBehaviour.All.Last().transform.position);
    }

    [Fact]
    public void Edit_PanelPausesFreezesAndStores()
    {
        PadBehaviour pad = _w.Place(new Vector3(80f, 0f, 0f));
        _w.OpenPanel(pad);
        // The camera direction is taken before the look command, so the later equality shows that
        // the camera stays still while the panel is open.
        Vector3 view = GameCamera.instance.transform.forward;
        _w.Run("look 90 5 5");
        Assert.True(PadEditPanel.IsOpen);
        Assert.Equal((0f, true, CursorLockMode.None, false), (Time.timeScale, Cursor.visible, Cursor.lockState, Keyboard.current.enabled));
        Assert.Equal(view, GameCamera.instance.transform.forward);
        // TakeInput is a non-public instance method, hence the reflection; it is one of the
        // patched methods and must report no input while the panel is open.
        Assert.False((bool)typeof(Character).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, null));
        _w.Run("type Q");
        _w.Run("click +");
        _w.Run("click Save");
        Assert.Equal(("Q", 2.5f), (pad.GetPairName(), pad.GetStep()));
        // Saving closes the panel and undoes the pause: time scale back to 1 and keyboard enabled
        // again.
        Assert.Equal((false, 1f, true), (PadEditPanel.IsOpen, Time.timeScale, Keyboard.current.enabled));
    }

    [Fact]
    public void Pair_OnePlateAtTheNearestPadUntilRenamed()
    {
        // Pair places two pads under the name job5 and returns the plate, which starts at the
        // second pad.
        var (a, b, plate) = _w.Pair(new Vector3(120f, 0f, 0f), "job5");
        Assert.Same(b, plate.CurrentPad);
        // The plate rests 0.0693 above the pad's deck point; later tests check this same offset.
        Assert.Equal(b.GetDeckPoint() + Vector3.up * 0.0693f, plate.transform.position);
        _w.OpenPanel(a);
        // Backspace then x changes the last character of the name, so pad a no longer shares b's
        // name and the pair breaks up.
        _w.Run("key Backspace");
        _w.Run("type x");
        _w.Run("key Return");
        _w.Wait(0.1f);
        // Unity's overloaded == makes a destroyed plate compare equal to null, which Assert.Null
        // would not see.
        Assert.True(plate == null);
        Assert.Null(PadRegistry.GetPlateForPad(b));
    }

    [Fact]
    public void Call_PlateJumpsToThePadThePlayerNears()
    {
        var (a, _, plate) = _w.Pair(new Vector3(160f, 0f, 0f), "job6");
        // Standing 2.5 m from pad a calls the plate away from b; 0.3 s gives it time to get there.
        _w.Goto(a.transform.position + new Vector3(0f, 0f, -2.5f));
        _w.Wait(0.3f);
        Assert.Same(a, plate.CurrentPad);
        Assert.Equal(a.GetDeckPoint() + Vector3.up * 0.0693f, plate.transform.position);
    }

    [Fact]
    public void Ride_CarriesTheStandingPlayerToTheOtherPad()
    {
        var (a, b, plate) = _w.Pair(new Vector3(200f, 0f, 0f), "job7");
        _w.Goto(a.transform.position + new Vector3(0f, 0f, -2.5f));
        _w.Wait(0.3f);
        // Stepping onto the plate after it arrived boards the player, which shows as the player
        // being parented to the plate.
        _w.Goto(plate.transform.position);
        _w.Wait(0.5f);
        Assert.Same(plate.transform, Player.transform.parent);
        _w.Wait(5f);
        Assert.Same(b, plate.CurrentPad);
        Assert.Null(Player.transform.parent);
        // After arrival the player is released at the plate's own position.
        Assert.Equal(plate.transform.position, Player.transform.position);

        // A plate whose other slot is empty does not leave, and does not keep the player either.
        PadBehaviour c = _w.Place(new Vector3(200f, 0f, 20f));
        PlateBehaviour lone = PlateBehaviour.Create(c, b, "job7lone");
        // Clearing the second slot leaves the plate with nowhere to go.
        lone.SetPads(c, null);
        _w.Goto(c.transform.position + new Vector3(0f, 0f, -2.5f));
        _w.Wait(0.3f);
        _w.Goto(lone.transform.position);
        _w.Wait(0.5f);
        Assert.Null(Player.transform.parent);
        // Removes the extra plate so it does not stay in the shared world.
        Object.Destroy(lone.gameObject);
    }

    [Fact]
    public void PlateFace_ShowsTheCurrentPadsIconAndTextTurnedToThePlayer()
    {
        PadBehaviour a = _w.Place(new Vector3(240f, 0f, 0f));
        _w.OpenPanel(a);
        // The clicks at fixed screen coordinates pick panel controls by position, so they depend
        // on the panel layout.
        foreach (string command in new[] { "type face", "click 764 348", "click 637 395", "click 1000 587", "type Hi", "click 934 811" })
            _w.Run(command);
        // Six Backspaces empty a six-character colour field before FF0000 is typed; the red text
        // colour is checked below.
        for (int i = 0; i < 6; i++) _w.Run("key Backspace");
        _w.Run("type FF0000");
        _w.Run("key Return");
        PadBehaviour b = _w.Place(new Vector3(252f, 0f, 0f));
        // Giving b the same name pairs it with a, which creates the plate.
        _w.Name(b, "face");
        // At x 242 the player is 2 m from a and 10 m from b, so the plate ends up at a.
        _w.Goto(new Vector3(242f, 0f, 0f));
        _w.Wait(0.6f);
        PlateBehaviour plate = PadRegistry.GetPlateForPad(a);
        Assert.Same(a, plate.CurrentPad);
        Transform icon = plate.transform.Find("plate_icon");
        Assert.Equal("item_icons", icon.GetComponent<Renderer>().sharedMaterial.mainTexture.name);
        Assert.Equal(new Vector2(1f / 7f, 0f), icon.GetComponent<MeshFilter>().sharedMesh.uv[0]);
        TextMesh text = plate.GetComponentInChildren<TextMesh>();
        Assert.Equal(("Hi", 1f, 0f), (text.text, text.color.r, text.color.g));
        Assert.Equal(-1f, (icon.localRotation * Vector3.forward).x, 3);
        // Setting the icon size to 0.9 gives the icon a local scale of 1; the setting goes back to
        // 0.5 afterwards for later tests.
        _w.Run("set Icon.PlateIconSize 0.9");
        Assert.Equal(1f, icon.localScale.x, 3);
        _w.Run("set Icon.PlateIconSize 0.5");
    }

    [Fact]
    public void HoleEffect_FollowsDirectionAndSettings()
    {
        PadBehaviour pad = _w.Place(new Vector3(280f, 0f, 0f));
        _w.OpenPanel(pad);
        // Choosing Down and confirming turns the hole effect downwards, so the beam's up vector
        // points below the horizon.
        _w.Run("click Down");
        _w.Run("key Return");
        Transform fx = pad.transform.Find("hole_fx");
        Assert.True(fx.Find("beam").up.y < 0f);
        _w.Run("set Effect.BeamColor 255,0,0");
        _w.Run("set Effect.HoleEffectLength 5");
        Color beam = fx.Find("beam").GetComponent<Renderer>().sharedMaterial.GetColor("_Color");
        Assert.Equal((1f, 0f, 0.02f), (beam.r, beam.g, beam.a));
        // The beam mesh's height follows HoleEffectLength exactly.
        Assert.Equal(5f, fx.Find("beam").GetComponent<MeshFilter>().sharedMesh.bounds.size.y, 3);
        _w.Run("set Effect.HoleLight true");
        _w.Run("set Effect.HoleEffectIntensity 2");
        Light light = fx.GetComponentInChildren<Light>();
        Assert.Equal((true, 2f, -0.3f), (light.enabled, light.intensity, light.transform.localPosition.y));
        _w.Run("set Effect.HoleLight false");
        _w.Run("set Effect.HoleEffectIntensity 1");
        // Light, intensity, colour and length are put back afterwards, and the effect turned off
        // and on, so later tests see the earlier settings.
        _w.Run("set Effect.HoleEffect false");
        Assert.False(fx.gameObject.activeSelf);
        _w.Run("set Effect.HoleEffect true");
        _w.Run("set Effect.BeamColor 9FACFE");
        _w.Run("set Effect.HoleEffectLength 3.5");
        Assert.True(fx.gameObject.activeSelf);
        // Going 30 m away deactivates the effect within 0.3 s.
        _w.Goto(new Vector3(280f, 0f, 30f));
        _w.Wait(0.3f);
        Assert.False(fx.gameObject.activeSelf);
    }

    [Fact]
    public void Language_PieceTextFollowsTheGame()
    {
        Piece piece = ZNetScene.instance.GetPrefab("mp_base").GetComponent<Piece>();
        _w.Run("lang Chinese");
        // The piece name updates only after some frames, hence the waits after each language
        // switch.
        _w.Wait(0.6f);
        Assert.Equal("移动平台底座", piece.m_name);
        _w.Run("lang English");
        _w.Wait(0.6f);
        Assert.Equal("Moving platform pad", piece.m_name);
    }

    [Fact]
    public void Wear_DamagedPadShowsStains()
    {
        PadBehaviour pad = _w.Place(new Vector3(320f, 0f, 0f));
        _w.OpenPanel(pad);
        _w.Run("key Escape");
        _w.Run("hit 100");
        Assert.Equal("mp_diff_damage_2", pad.transform.Find("ring").GetComponent<Renderer>().sharedMaterial.mainTexture.name);
    }

    [Fact]
    public void Hover_SaysWhatEDoes()
    {
        PadBehaviour pad = _w.Place(new Vector3(360f, 0f, 0f));
        // OpenPanel returns the hover text, whose last lines must name the piece and the E action.
        Assert.EndsWith("Moving platform pad\n[<color=yellow>E</color>] Pad settings", _w.OpenPanel(pad));
        _w.Run("key Escape");
    }
}
