/*
 * These tests run in the shared "host" collection and pin down the plugin's rules: the JSON
 * string-map reader and its error offsets, language fallback and alias names, mesh sizes, pad name
 * counts, step clamping, damage levels, damage textures and beam colour parsing. Tests that change
 * shared state (the language, user translation files, the beam colour setting) restore it in
 * finally blocks, so later tests in the collection see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MovingPlatform;
using UnityEngine;
using Xunit;

[Collection("host")]
public class SimpleJsonRuleTests
{
    [Fact]
    public void ReadsEveryStringEscapeBetweenWhiteSpace()
    {
        string text = " \t\r\n{ \"k\\u0041\" :\t\"q\\\" b\\\\ s\\/ \\b\\f\\n\\r\\t \\u4E2D\\u00e9\" ,\n\"e\":\"\"\r\n}\n ";
        Assert.True(SimpleJson.TryParseStringMap(text, out Dictionary<string, string> map, out string error), error);
        Assert.Equal(2, map.Count);
        Assert.Equal("q\" b\\ s/ \b\f\n\r\t 中é", map["kA"]);
        Assert.Equal("", map["e"]);
    }

    [Theory]
    [InlineData("[\"a\"]", 0)]                  // not an object
    [InlineData("{\"a\": 1}", 6)]               // value that is not a string
    [InlineData("{\"a\":\"b\"} x", 10)]         // text after the object
    [InlineData("{\"a\":\"b", 5)]               // unterminated string (reported at its start)
    [InlineData("{\"a\":\"\\x\"}", 6)]          // bad escape
    [InlineData("{\"a\":\"\\u12G4\"}", 6)]      // \u without four hex digits
    public void RefusesWithTheErrorsPosition(string text, int position)
    {
        Assert.False(SimpleJson.TryParseStringMap(text, out Dictionary<string, string> map, out string error));
        Assert.Null(map);
        // On failure the map is null and the message carries a fixed marker followed by the
        // offset.
        Assert.Contains("偏移 " + position, error);
    }
}

[Collection("host")]
public class LangRuleTests
{
    private readonly HostFixture _fixture;
    public LangRuleTests(HostFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Reload runs after the frames, so it loads for the language that Lang's poll has just picked
    /// up.
    /// </summary>
    private void Use(string language)
    {
        Localization.instance.SetLanguage(language);
        _fixture.Host.Frames(40); // past Lang's 0.5 s language poll
        Lang.Reload();
    }

    private string UserFile(string name) => Path.Combine(Lang.UserTranslationsFolderPath, name);

    [Fact]
    public void ChineseTradFallsBackToChineseThenEnglishThenTheKey()
    {
        SimpleJson.TryParseStringMap(File.ReadAllText(Path.Combine(Lang.TranslationsFolderPath, "Chinese.json")),
            out Dictionary<string, string> chinese, out _);
        // The chain under test is the user ChineseTrad file, then the plugin's Chinese file, then
        // English (here only from a user en.json), and finally the key itself.
        try
        {
            File.WriteAllText(UserFile("ChineseTrad.json"), "{\"base_name\": \"移動平台底座\"}");
            File.WriteAllText(UserFile("en.json"), "{\"rule_en_only\": \"English only\"}");
            Use("ChineseTrad");
            Assert.Equal("移動平台底座", Lang.T("base_name"));
            Assert.Equal(chinese["btn_save"], Lang.T("btn_save"));
            // The Chinese value must differ from the English one, so the btn_save check above
            // proves the Chinese step rather than the English fallback.
            Assert.NotEqual("Save", chinese["btn_save"]);
            Assert.Equal("English only", Lang.T("rule_en_only"));
            Assert.Equal("rule_no_such_key", Lang.T("rule_no_such_key"));
        }
        finally
        {
            // The user files are deleted and English is reselected, so other tests see the
            // plugin's own translations.
            File.Delete(UserFile("ChineseTrad.json"));
            File.Delete(UserFile("en.json"));
            Use("English");
        }
    }

    [Fact]
    public void UserFileOverridesOneKeyWhileThePluginFileGivesTheRest()
    {
        string copy = UserFile("English.json");
        // The user English.json is saved and written back afterwards. Overriding only btn_cancel
        // shows that user and plugin files merge key by key.
        string saved = File.ReadAllText(copy);
        try
        {
            File.WriteAllText(copy, "{\"btn_cancel\": \"Never mind\"}");
            Use("English");
            Assert.Equal("Never mind", Lang.T("btn_cancel"));
            Assert.Equal("Save", Lang.T("btn_save"));
        }
        finally
        {
            File.WriteAllText(copy, saved);
            Use("English");
        }
    }

    /// <summary>
    /// Case and "-" or "_" separators do not matter for aliases. Unknown names are trimmed but
    /// kept. Null or empty gives English.
    /// </summary>
    [Theory]
    [InlineData("zh-CN", "Chinese")]
    [InlineData("zh_TW", "ChineseTrad")]
    [InlineData("pt-br", "Portuguese_Brazilian")]
    [InlineData("EN", "English")]
    [InlineData("  Klingon ", "Klingon")]
    [InlineData(null, "English")]
    [InlineData("", "English")]
    public void NormalizeLanguageMapsAliases(string raw, string expected) =>
        Assert.Equal(expected, Lang.NormalizeLanguage(raw));
}

[Collection("host")]
public class MeshFactoryRuleTests
{
    public MeshFactoryRuleTests(HostFixture fixture) { }

    /// <summary>
    /// This is the distance from the Y axis in the XZ plane, with height ignored.
    /// </summary>
    private static float Radius(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    [Fact]
    public void PlateFitsTheHoleUnderTheRingTop()
    {
        // The hole radius is the smallest horizontal radius among the ring's vertices, 0.9.
        float hole = MeshFactory.BaseMesh.vertices.Min(Radius);
        Bounds plate = MeshFactory.PlateMesh.bounds, ring = MeshFactory.BaseMesh.bounds;
        Assert.Equal(0.9f, hole, 3);
        Assert.True(Mathf.Max(plate.extents.x, plate.extents.z) < hole);
        // The plate spans y from -0.0693 to 0, so its height of 0.0693 is below the ring's top of
        // 0.0807.
        Assert.Equal(0f, plate.max.y, 4);
        Assert.Equal(-0.0693f, plate.min.y, 4);
        Assert.Equal(0.0807f, ring.max.y, 4);
        // docked, the plate's bottom lies on the pad's base plane, so its top stays under the ring's top
        Assert.True(plate.size.y < ring.max.y);
    }

    [Fact]
    public void BeamHeightIsItsLengthWithVAlongIt()
    {
        Mesh beam = MeshFactory.GetBeamMesh(3.5f);
        Assert.Equal(0f, beam.bounds.min.y, 4);
        Assert.Equal(3.5f, beam.bounds.max.y, 4);
        Vector3[] vertices = beam.vertices;
        Vector2[] uv = beam.uv;
        // V runs along the beam as y divided by length. A vertex at y 1.75 gets v 0.5.
        for (int i = 0; i < vertices.Length; i++) Assert.Equal(vertices[i].y / 3.5f, uv[i].y, 4);
    }

    [Fact]
    public void QuadCornersFollowRefreshIconsUvOrder()
    {
        Mesh quad = MeshFactory.CreateQuad(2f);
        // Each call builds a new mesh, so a caller may change one quad without touching another.
        Assert.NotSame(quad, MeshFactory.CreateQuad(2f));
        // A size of 2 gives a half-extent of 1. The corners lie in the XZ plane in the order
        // (-,-), (+,-), (+,+), (-,+).
        Assert.Equal(new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0f, 1f), new Vector3(-1f, 0f, 1f) },
            quad.vertices);
    }
}

[Collection("host")]
public class PadRuleTests
{
    private readonly HostFixture _fixture;
    public PadRuleTests(HostFixture fixture) => _fixture = fixture;

    private void Remove(params PadBehaviour[] pads)
    {
        // Destroy only takes effect at the end of a frame, so one host frame runs before the next
        // test.
        foreach (PadBehaviour pad in pads) UnityEngine.Object.Destroy(pad.gameObject);
        _fixture.Host.Frames(1);
    }

    [Fact]
    public void CountPairNameLeavesOutTheExcludedPad()
    {
        PadBehaviour a = _fixture.Place(new Vector3(1000f, 0f, 1000f)), b = _fixture.Place(new Vector3(1012f, 0f, 1000f));
        try
        {
            _fixture.Name(a, "rule-count");
            _fixture.Name(b, "rule-count");
            // A null exclusion counts both pads. Excluding a leaves only b.
            Assert.Equal(2, PadBehaviour.CountPairName("rule-count", null));
            Assert.Equal(1, PadBehaviour.CountPairName("rule-count", a));
        }
        finally { Remove(a, b); }
    }

    /// <summary>
    /// The step is clamped to the range 0 to 3: -1 becomes 0 and 7 becomes 3.
    /// </summary>
    [Theory]
    [InlineData(-1f, 0f)]
    [InlineData(1.5f, 1.5f)]
    [InlineData(7f, 3f)]
    public void ClampStepKeepsThePanelsRange(float step, float expected) =>
        Assert.Equal(expected, PadBehaviour.ClampStep(step));

    [Fact]
    public void DamageLevelRisesFromWholeToHeavy()
    {
        // Full health gives -1 (no damage) and 0.99 gives 0. The loop lowers health by 0.01 and
        // asserts that the level never falls and never passes 7.
        Assert.Equal(-1, PadBehaviour.DamageLevel(1f));
        Assert.Equal(0, PadBehaviour.DamageLevel(0.99f));
        Assert.Equal(7, PadBehaviour.DamageLevel(0.02f));
        int last = -1;
        for (float h = 1f; h >= 0f; h -= 0.01f)
        {
            int level = PadBehaviour.DamageLevel(h);
            Assert.InRange(level, last, 7);
            last = level;
        }
    }
}

[Collection("host")]
public class TextureRuleTests
{
    public TextureRuleTests(HostFixture fixture) { }

    [Fact]
    public void DamageTextureClampsItsLevelAndIsCached()
    {
        // Levels below 0 use the level 0 texture and levels above 7 use level 7. Repeated calls
        // return the same cached instance.
        Assert.Same(MovingPlatformPlugin.GetDamageTexture(0), MovingPlatformPlugin.GetDamageTexture(-5));
        Assert.Same(MovingPlatformPlugin.GetDamageTexture(7), MovingPlatformPlugin.GetDamageTexture(99));
        Assert.Same(MovingPlatformPlugin.GetDamageTexture(3), MovingPlatformPlugin.GetDamageTexture(3));
    }

    [Fact]
    public void HigherDamageLevelStainsAtLeastAsManyPixels()
    {
        Color32[] whole = MovingPlatformPlugin.GetPieceTexture().GetPixels32();
        // For each level, this counts the pixels whose RGB differs from the undamaged piece
        // texture. Alpha is ignored.
        int[] stained = Enumerable.Range(0, MovingPlatformPlugin.DamageLevelCount).Select(level =>
        {
            Color32[] p = MovingPlatformPlugin.GetDamageTexture(level).GetPixels32();
            return p.Where((c, i) => c.r != whole[i].r || c.g != whole[i].g || c.b != whole[i].b).Count();
        }).ToArray();
        // The counts never fall from one level to the next, and the last is strictly above the
        // first.
        for (int level = 1; level < stained.Length; level++) Assert.True(stained[level] >= stained[level - 1]);
        Assert.True(stained[stained.Length - 1] > stained[0]);
    }

    /// <summary>
    /// Hex works with an optional "#" and an optional alpha byte. Comma lists of 3 or 4 integers
    /// are clamped to 0–255 (300 gives 255, -5 gives 0). Five hex digits or two components fall
    /// back to white.
    /// </summary>
    [Theory]
    [InlineData("336699", 0x33, 0x66, 0x99, 255)]
    [InlineData("#FF000080", 255, 0, 0, 128)]
    [InlineData("0, 128,255", 0, 128, 255, 255)]
    [InlineData("300,-5,51,102", 255, 0, 51, 102)]
    [InlineData("12345", 255, 255, 255, 255)]
    [InlineData("1,2", 255, 255, 255, 255)]
    public void BeamColorParsesHexAndComponents(string value, int r, int g, int b, int a)
    {
        // The setting is shared, so it is reset to "9FACFE" in finally whatever the outcome.
        try
        {
            MovingPlatformPlugin.BeamColor.Value = value;
            Color c = MovingPlatformPlugin.GetBeamColor();
            Assert.Equal(new[] { r, g, b, a }, new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(v * 255f)));
        }
        finally { MovingPlatformPlugin.BeamColor.Value = "9FACFE"; }
    }
}
