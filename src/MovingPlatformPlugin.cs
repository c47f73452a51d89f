/*
 * Sets up a BepInEx/Jotunn plugin that binds its config entries, applies its Harmony patches,
 * creates a persistent edit-panel object, and registers one hammer piece once Jotunn reports that
 * vanilla prefabs are available. That piece is cloned from the vanilla wood floor and rebuilt into
 * a ring with box colliders, snap points and a beam-plus-point-light child, with its display text
 * rewritten whenever the current language changes. Each frame, Update keeps a world-ready
 * timestamp and calls PadRegistry.Tick. The rest of the class is static helpers that find shaders
 * and build, cache or destroy the mod's materials and textures: embedded PNGs loaded through
 * reflection, a beam gradient, 1×1 solid colours, damage-stained variants, a white-alpha text
 * atlas and a menu icon. Awake must run first, because registration and the helpers read the
 * static config entries and the Log it sets up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MovingPlatform
{
    /// <summary>
    /// The Jotunn hard dependency means BepInEx will not load this plugin unless Jotunn is present,
    /// which RegisterPieces relies on through PrefabManager and PieceManager.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class MovingPlatformPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This id is used both as the BepInEx plugin id and as the Harmony id, so OnDestroy's
        /// UnpatchAll(Guid) removes exactly the patches applied in Awake; changing it changes both.
        /// </summary>
        public const string Guid = "velroria.moving_platform";
        public const string ModName = "移动平台 / Moving Platform";
        public const string Version = "0.127.0";

        // 底座克隆自原版木地板
        private const string BaseClonePrefab = "wood_floor";

        /// <summary>
        /// Set in Awake; until then Log returns null, which is why the static helpers log through
        /// Log?.
        /// </summary>
        internal static MovingPlatformPlugin Instance { get; private set; }

        // ---- 配置项 ----
        internal static ConfigEntry<float> CallRadius;       // 呼叫半径
        internal static ConfigEntry<float> BoardDelay;       // 登舟延迟
        internal static ConfigEntry<float> SprintMultiplier; // 奔跑乘数
        internal static ConfigEntry<bool> HoleEffect;        // 洞口光圈&光柱
        internal static ConfigEntry<bool> HoleLight;         // 洞口照明光
        internal static ConfigEntry<bool> BreakEffect;       // 底座破坏特效
        internal static ConfigEntry<bool> BlockOtherModKeys; // 面板展开时屏蔽其他模组快捷键
        internal static ConfigEntry<float> HoleEffectIntensity; // 洞口光强
        internal static ConfigEntry<float> BeamOpacity;      // 光柱总不透明度
        /// <summary>
        /// This is free text with no acceptable range; TryParseColor validates it when GetBeamColor
        /// is called, and invalid text gives white.
        /// </summary>
        internal static ConfigEntry<string> BeamColor;       // 光柱颜色（RRGGBB）
        internal static ConfigEntry<float> PlateIconSize;    // 放置板上图标尺寸
        internal static ConfigEntry<float> HoleEffectLength; // 光柱长度（米，默认 3.5m）
        /// <summary>
        /// Null before Awake runs, so every static caller must use the null-conditional form.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log => Instance != null ? Instance.Logger : null;

        // 底座层 = 原版 "piece"；不存在时回退预制体自身层。
        internal static int PieceLayer { get; private set; }
        // 进入世界后稳定若干秒才视为就绪；离开世界时清零。
        private const float StartupRadiusGraceSeconds = 3f;
        /// <summary>
        /// Zero means "not in a usable world"; otherwise it holds the Time.time at which WorldReady
        /// turns true.
        /// </summary>
        private static float _worldReadyAt;
        /// <summary>
        /// Example: the local player becomes available at Time.time 100, so _worldReadyAt becomes
        /// 103 and WorldReady stays false until Time.time reaches 103.
        /// </summary>
        internal static bool WorldReady => _worldReadyAt > 0f && Time.time >= _worldReadyAt;

        // 共享材质
        private Harmony _harmony;
        /// <summary>
        /// Filled lazily by GetNeutralMaterial; if CreateSolidMaterial returns null, nothing is
        /// cached and the next call tries again.
        /// </summary>
        private static Material _baseMaterialNeutral;
        // 菜单专用图标（嵌入资源 cover.png）；底座不引用
        private static Sprite _menuIcon;

        // 底座预制模板：页面语言切换时改写其文本。
        private static GameObject _basePrefab;
        // 上次应用文本的页面语言，Update 检见不同即刷新。
        private static string _appliedLanguage;

        /// <summary>
        /// The paired Resolved flags record that a load was attempted, so a missing resource (null
        /// texture) is cached as null instead of being looked up on every call.
        /// </summary>
        private static Texture2D _pieceTexture;
        private static bool _pieceTextureResolved;
        private static Texture2D _coverTexture;
        private static bool _coverTextureResolved;

        /// <summary>
        /// Lang.Initialize runs before the Config.Bind calls because their descriptions come from
        /// Lang.T.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Lang.Initialize();

            // 配置
            CallRadius = Config.Bind("Path", "CallRadius", 3f,
                Lang.T("cfg_call_radius"));
            HoleEffect = Config.Bind("Effect", "HoleEffect", true,
                Lang.T("cfg_hole_effect"));
            HoleLight = Config.Bind("Effect", "HoleLight", false,
                Lang.T("cfg_hole_light"));
            BreakEffect = Config.Bind("Effect", "BreakEffect", true,
                Lang.T("cfg_break_effect"));
            BlockOtherModKeys = Config.Bind("Panel", "BlockOtherModKeys", true,
                Lang.T("cfg_block_keys"));
            // AcceptableValueRange makes BepInEx clamp the stored value into the range, so for
            // example an intensity of 8 in the file is read as 5.
            HoleEffectIntensity = Config.Bind("Effect", "HoleEffectIntensity", 1f,
                new ConfigDescription(Lang.T("cfg_hole_intensity"),
                    new AcceptableValueRange<float>(0.1f, 5f)));
            BeamOpacity = Config.Bind("Effect", "BeamOpacity", 0.02f,
                new ConfigDescription(Lang.T("cfg_beam_opacity"),
                    new AcceptableValueRange<float>(0f, 0.2f)));
            BeamColor = Config.Bind("Effect", "BeamColor", "9FACFE", Lang.T("cfg_beam_color"));
            HoleEffectLength = Config.Bind("Effect", "HoleEffectLength", 3.5f,
                new ConfigDescription(Lang.T("cfg_hole_length"),
                    new AcceptableValueRange<float>(0.5f, 10f)));
            PlateIconSize = Config.Bind("Icon", "PlateIconSize", 0.5f,
                new ConfigDescription(Lang.T("cfg_plate_icon_size"),
                    new AcceptableValueRange<float>(0.2f, 1.2f)));
            // CallRadius and BoardDelay are bound without a range, so any float the config file
            // holds reaches their users unchanged.
            BoardDelay = Config.Bind("Path", "BoardDelay", 0.15f, Lang.T("cfg_board_delay"));
            SprintMultiplier = Config.Bind("Path", "SprintMultiplier", 2f,
                new ConfigDescription(Lang.T("cfg_sprint_multiplier"),
                    new AcceptableValueRange<float>(1f, 5f)));

            // Every beam and light setting goes to the same handler, so changing any one of the
            // six calls HoleEffectController.ApplyAll once; the icon size has its own handler.
            HoleEffect.SettingChanged += OnHoleEffectSettingChanged;
            HoleLight.SettingChanged += OnHoleEffectSettingChanged;
            HoleEffectIntensity.SettingChanged += OnHoleEffectSettingChanged;
            HoleEffectLength.SettingChanged += OnHoleEffectSettingChanged;
            BeamOpacity.SettingChanged += OnHoleEffectSettingChanged;
            BeamColor.SettingChanged += OnHoleEffectSettingChanged;
            PlateIconSize.SettingChanged += OnPlateIconSettingChanged;

            // Created before the event subscription below, so the patches are active before any
            // piece is registered.
            _harmony = new Harmony(Guid);
            // Applies every Harmony patch class in this assembly under the id Guid. UnpatchAll(Guid) in
            // OnDestroy removes only those.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // 部件在 Jotunn 的 vanilla 预制体就绪时注册
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;

            // 配置面板单例
            var panelGo = new GameObject("mp_edit_panel");
            // Marked DontDestroyOnLoad so the panel object and its PadEditPanel outlive scene
            // changes; Awake creates one such object each time it runs.
            UnityEngine.Object.DontDestroyOnLoad(panelGo);
            panelGo.AddComponent<PadEditPanel>();

            Logger.LogInfo(ModName + " v" + Version + " 已加载");
        }

        /// <summary>
        /// Removes the same seven handlers added in Awake, so the static ConfigEntry events stop
        /// calling into this plugin after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            HoleEffect.SettingChanged -= OnHoleEffectSettingChanged;
            HoleLight.SettingChanged -= OnHoleEffectSettingChanged;
            HoleEffectIntensity.SettingChanged -= OnHoleEffectSettingChanged;
            HoleEffectLength.SettingChanged -= OnHoleEffectSettingChanged;
            BeamOpacity.SettingChanged -= OnHoleEffectSettingChanged;
            BeamColor.SettingChanged -= OnHoleEffectSettingChanged;
            PlateIconSize.SettingChanged -= OnPlateIconSettingChanged;
            _harmony?.UnpatchAll(Guid);
            _harmony = null;
        }

        // 图标尺寸变更后刷新放置板图标
        private static void OnPlateIconSettingChanged(object sender, EventArgs e)
        {
            PlateBehaviour.RefreshAllIcons();
        }

        // 配置变更需重新应用效果
        private static void OnHoleEffectSettingChanged(object sender, EventArgs e)
        {
            HoleEffectController.ApplyAll();
        }

        /// <summary>
        /// Runs every frame; the language check is a string comparison, and RefreshPieceText
        /// updates _appliedLanguage, so the refresh happens once per language change.
        /// </summary>
        private void Update()
        {
            // 页面语言变化时刷新底座文本
            string curLang = Lang.CurrentLanguage;
            if (curLang != _appliedLanguage) RefreshPieceText();

            // 进世界后稳定若干秒才算就绪；不在世界中一律清零
            Player p = Player.m_localPlayer;
            // Ready means a ZNetScene exists and there is a local player who is alive; death, the
            // main menu or a loading screen all count as not ready.
            bool ready = ZNetScene.instance != null && p != null && !p.IsDead();
            if (ready)
            {
                // The deadline is set only on the first ready frame, and any not-ready frame
                // resets it to zero, so the grace period restarts. Example: the player dies at
                // 200, so the value becomes 0; on respawn at 210 it becomes 213.
                if (_worldReadyAt <= 0f) _worldReadyAt = Time.time + StartupRadiusGraceSeconds;
            }
            else _worldReadyAt = 0f;

            // Called every frame whether or not the world is ready.
            PadRegistry.Tick();
        }

        // ---------------- 部件注册 ----------------
        private void RegisterPieces()
        {
            // 只注册一次
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            // The handler was removed from the event first, so a later raise of
            // OnVanillaPrefabsAvailable does not register mp_base again; the try/catch keeps a
            // failure from propagating out of Jotunn's event and logs it instead.
            try { RegisterBase("mp_base"); }
            catch (Exception ex) { Logger.LogError("注册传送底座失败: " + ex); }
        }

        /// <summary>
        /// Order matters: CustomPiece clones wood_floor, BuildBasePrefab rebuilds the clone,
        /// _basePrefab is stored and its text written, and only then is the piece handed to
        /// PieceManager. _basePrefab stays set even when AddPiece returns false.
        /// </summary>
        private void RegisterBase(string id)
        {
            const string category = "Misc";
            string name = Lang.T("base_name");
            var config = new PieceConfig
            {
                Name = name,
                Description = Lang.T("base_desc"),
                // 锤子 → Stairs 建造列表
                PieceTable = "Hammer",
                Category = category,
                Usage = new[] { "Stairs" },
                Enabled = true,
                // 菜单专用图标；底座 prefab 不引用
                Icon = GetMenuIcon(),
                // 细木 5，拆除可返还
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 5, Recover = true }
                }
            };
            var custom = new CustomPiece(id, BaseClonePrefab, config);
            GameObject prefab = custom.PiecePrefab;
            // A null clone stops registration before _basePrefab is set, so RefreshPieceText and
            // Update have nothing to rewrite.
            if (prefab == null) { Logger.LogError("底座 " + id + " 预制体创建失败"); return; }

            BuildBasePrefab(prefab);

            _basePrefab = prefab;
            RefreshPieceText();

            if (!PieceManager.Instance.AddPiece(custom))
            {
                Logger.LogWarning("底座 " + id + " 注册失败（可能已存在同名 piece）");
                return;
            }
            Logger.LogInfo(name + " 已注册（锤子 → Stairs，5 细木，默认上移）");
        }

        // 底座 m_name/m_description 随页面语言改写
        private static void RefreshPieceText()
        {
            // The language is recorded before the null checks, so even without a prefab the Update
            // comparison stops firing until the language changes again.
            _appliedLanguage = Lang.CurrentLanguage;
            Piece p = _basePrefab != null ? _basePrefab.GetComponent<Piece>() : null;
            if (p == null) return;
            p.m_name = Lang.T("base_name");
            p.m_description = Lang.T("base_desc");
        }

        // ---------------- 底座预制体改造 ----------------
        private static void BuildBasePrefab(GameObject prefab)
        {
            // Falls back to the clone's own layer when no "piece" layer exists; PieceLayer is
            // published here so other code can use the same layer, and every child created below
            // is put on it.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = prefab.layer;
            PieceLayer = layer;
            prefab.layer = layer;

            // 原有渲染器只隐藏
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The original renderers are only disabled and remain on the prefab; the colliders
                // and LODGroups that follow are removed with DestroyImmediate so they are already
                // gone when the ring's own colliders are added.
                if (r != null) r.enabled = false;
            }

            // 清掉原有碰撞体
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            // 清掉 LODGroup
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);

            // 圆环体在预制体 local space 中心化
            var ring = new GameObject("ring");
            // The ring sits at the prefab origin with identity rotation and scale, so
            // MeshFactory.BaseMesh and the collider positions from BuildRingColliders share the
            // prefab's local coordinates.
            ring.layer = layer;
            ring.transform.SetParent(prefab.transform, false);
            ring.transform.localPosition = Vector3.zero;
            ring.transform.localRotation = Quaternion.identity;
            ring.transform.localScale = Vector3.one;
            MeshFilter mf = ring.AddComponent<MeshFilter>();
            mf.sharedMesh = MeshFactory.BaseMesh;
            MeshRenderer mr = ring.AddComponent<MeshRenderer>();
            // CreateRingMaterial returns null when Custom/Piece cannot be found, and the grey
            // neutral material is used in that case.
            mr.sharedMaterial = CreateRingMaterial() ?? GetNeutralMaterial();
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            // The boxes become children of the ring, which has no offset, so their centres are
            // effectively prefab-local.
            BuildRingColliders(ring.transform, layer);

            // Adds the hole_fx hierarchy and makes sure the prefab root carries a
            // HoleEffectController.
            BuildHoleEffect(prefab.transform, layer);

            // 可被拆除/破坏，不受支撑与屋顶磨损影响
            var wnt = prefab.GetComponent<WearNTear>();
            // BreakEffect is read once here, while the prefab is built; changing it later does not
            // change effects already cleared or kept on this prefab.
            if (wnt != null)
            {
                wnt.m_noSupportWear = false;
                wnt.m_noRoofWear = false;
                wnt.m_health = 300f;
                // 关闭破坏/受击特效
                if (BreakEffect != null && !BreakEffect.Value)
                {
                    wnt.m_destroyedEffect = new EffectList();
                    wnt.m_hitEffect = new EffectList();
                }
            }
            else Log?.LogWarning("原型没有 WearNTear，底座将无法被拆除");

            // 解除放置限制
            var piece = prefab.GetComponent<Piece>();
            // Clears every ground, floor, water, wood, tilt, clipping and spacing restriction and
            // removes any required connection, so placement is not limited by these Piece checks;
            // the piece can also be rotated and removed.
            if (piece != null)
            {
                piece.m_groundOnly = false;
                piece.m_groundPiece = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_allowAltGroundPlacement = false;
                piece.m_clipGround = false;
                piece.m_clipEverything = false;
                piece.m_noClipping = false;
                piece.m_noInWater = false;
                piece.m_notOnWood = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_notOnFloor = false;
                piece.m_waterPiece = false;
                piece.m_spaceRequirement = 0f;
                piece.m_mustConnectTo = null;
                piece.m_blockRadius = 0f;
                piece.m_comfort = 0;
                piece.m_canRotate = true;
                piece.m_canBeRemoved = true;
            }

            // snappoint：4 角 + 4 边中点
            if (!HasSnapPoints(prefab.transform)) BuildSnapPoints(prefab.transform, layer);

            // 面板 UI 接口组件
            if (prefab.GetComponent<PadBehaviour>() == null)
                prefab.AddComponent<PadBehaviour>();
        }

        /// <summary>
        /// Looks only at direct children of the root, not deeper descendants; if any direct child
        /// is already tagged snappoint, BuildSnapPoints is skipped.
        /// </summary>
        private static bool HasSnapPoints(Transform root)
        {
            foreach (Transform child in root)
            {
                if (child != null && child.CompareTag("snappoint")) return true;
            }
            return false;
        }

        /// <summary>
        /// Eight points at y = 0.0807, the top of the plate: the four corners at (±1, ±1) and the
        /// four edge midpoints. The value 1 matches outerR in BuildRingColliders, so the points lie
        /// on the ring's outer edge.
        /// </summary>
        private static void BuildSnapPoints(Transform root, int layer)
        {
            var points = new List<Vector3>();
            float outer = 1f;
            float plateTop = 0.0807f;
            points.Add(new Vector3(-outer, plateTop, -outer));
            points.Add(new Vector3(outer, plateTop, -outer));
            points.Add(new Vector3(-outer, plateTop, outer));
            points.Add(new Vector3(outer, plateTop, outer));
            points.Add(new Vector3(-outer, plateTop, 0f));
            points.Add(new Vector3(outer, plateTop, 0f));
            points.Add(new Vector3(0f, plateTop, -outer));
            points.Add(new Vector3(0f, plateTop, outer));

            for (int i = 0; i < points.Count; i++)
            {
                var go = new GameObject(string.Format("snappoint_{0}", i));
                go.layer = layer;
                go.transform.SetParent(root, false);
                go.transform.localPosition = points[i];
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                // Setting the tag throws if the tag is not defined; the method then logs and
                // returns, so the object just created stays untagged and no further points are
                // added.
                try { go.tag = "snappoint"; }
                catch (Exception ex) { Log?.LogWarning("设置 snappoint tag 失败: " + ex.Message); return; }
            }
        }

        // ---------------- 洞口光柱 + Point Light ----------------
        // 结构：hole_fx（挂 HoleEffectController 的根）/beam（光柱，底部在 Y≈0.0807）/light（Point Light）。
        private static void BuildHoleEffect(Transform root, int layer)
        {
            // When the config entries are not yet bound, the fallbacks are 3.5 m for the length
            // and 2.5 for the light intensity.
            float beamLength = HoleEffectLength != null ? HoleEffectLength.Value : 3.5f;
            float glowIntensity = HoleEffectIntensity != null ? HoleEffectIntensity.Value : 2.5f;

            float plateTop = 0.0807f;

            // hole_fx is the single parent of the beam and the light, placed at the prefab origin
            // so both children can be positioned relative to the plate.
            var fx = new GameObject("hole_fx");
            fx.layer = layer;
            fx.transform.SetParent(root, false);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            fx.transform.localScale = Vector3.one;

            var beamGo = new GameObject("beam");
            beamGo.layer = layer;
            beamGo.transform.SetParent(fx.transform, false);
            // The beam's origin is at the plate top, so MeshFactory.GetBeamMesh(beamLength)
            // extends from there.
            beamGo.transform.localPosition = new Vector3(0f, plateTop, 0f);
            beamGo.transform.localRotation = Quaternion.identity;
            beamGo.transform.localScale = Vector3.one;
            MeshFilter filter = beamGo.AddComponent<MeshFilter>();
            filter.sharedMesh = MeshFactory.GetBeamMesh(beamLength);
            MeshRenderer meshRenderer = beamGo.AddComponent<MeshRenderer>();
            // Every beam shares the one cached material from GetBeamMaterial; it is null when no
            // candidate shader exists, and the renderer then has no material.
            meshRenderer.sharedMaterial = GetBeamMaterial();
            // The beam is a transparent glow, so it neither casts nor receives shadows and ignores
            // light probes.
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;

            var lightGo = new GameObject("light");
            lightGo.layer = layer;
            lightGo.transform.SetParent(fx.transform, false);
            // The light sits 0.3 m above the plate top, at 0.3807 in prefab space.
            lightGo.transform.localPosition = new Vector3(0f, plateTop + 0.3f, 0f);
            lightGo.transform.localRotation = Quaternion.identity;
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Color.white;
            l.intensity = glowIntensity;
            // ForcePixel keeps this light from being rendered as a per-vertex light.
            l.renderMode = LightRenderMode.ForcePixel;
            // 不照角色层
            int characterLayer = LayerMask.NameToLayer("character");
            int characterNetLayer = LayerMask.NameToLayer("character_net");
            // Starts from all layers and clears the bits for "character" and "character_net" only
            // when those layers exist, so players and creatures are not lit while the scenery is.
            int cullMask = ~0;
            if (characterLayer >= 0) cullMask &= ~(1 << characterLayer);
            if (characterNetLayer >= 0) cullMask &= ~(1 << characterNetLayer);
            l.cullingMask = cullMask;
            // The range follows the beam length with a 2 m floor: 3.5 m gives 3.15, while 1 m
            // gives 2.
            l.range = Mathf.Max(2f, beamLength * 0.9f);
            l.shadows = LightShadows.None;

            // Guarded so the root never gets a second controller if it is built more than once.
            if (root.GetComponent<HoleEffectController>() == null)
            {
                root.gameObject.AddComponent<HoleEffectController>();
            }

        }

        /// <summary>
        /// 环带碰撞体：4 个角块 + 每边两段边条，围出中央洞口。
        /// </summary>
        private static void BuildRingColliders(Transform root, int layer)
        {
            // Creates 12 boxes (col_0 to col_11), each 0.0807 high with its centre at y = 0.04035,
            // so the bottoms sit at y = 0 and the tops at the plate top.
            const float outerR = 1f;
            const float innerR = 0.9f;
            const float thick = 0.0807f;            // 底板厚度
            const float wall = outerR - innerR;     // 边条宽度
            const float post = 0.4f;                // 边条长度
            const float hang = 0.5f;                // 边条中心偏移
            const float span = 0.34f;               // 角块边长
            // corner = 1 − 0.17 = 0.83, so each corner block covers 0.66 to 1.0 on both axes.
            float corner = outerR - span * 0.5f;
            float centerY = 0f + thick * 0.5f;
            int n = 0;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    MakeCollider(new Vector3(sx * corner, centerY, sz * corner),
                        new Vector3(span, thick, span), layer, root, ref n);

            // longSide = 0.95, so the strips cover 0.9 to 1.0 across the edge. Along the edge, the
            // strips at ±0.5 with length 0.4 cover 0.3 to 0.7 and overlap the corner blocks from
            // 0.66 to 0.7, which leaves −0.3 to 0.3 of each edge and the whole interior without a
            // collider.
            var longSide = outerR - wall * 0.5f;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                foreach (float sz in new[] { -hang, hang })
                {
                    // The loop variable named sz is used as the position along the edge: the first
                    // box runs along x on the z = ±0.95 edge, and the second runs along z on the x
                    // = ±0.95 edge.
                    MakeCollider(new Vector3(sz, centerY, sx * longSide),
                        new Vector3(post, thick, wall), layer, root, ref n);
                    MakeCollider(new Vector3(sx * longSide, centerY, sz),
                        new Vector3(wall, thick, post), layer, root, ref n);
                }
            }
        }

        /// <summary>
        /// n is passed by reference and advanced after each box, so names stay unique across both
        /// loops; each box is centred on its own child object.
        /// </summary>
        private static void MakeCollider(Vector3 center, Vector3 size, int layer, Transform parent, ref int n)
        {
            var go = new GameObject("col_" + n);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = Vector3.zero;
            box.isTrigger = false;
            n++;
        }

        // ---------------- 共享材质 / 纹理 ----------------
        internal static Texture2D GetPieceTexture()
        {
            // Loaded once; the result, including null when the resource is missing or cannot be
            // decoded, is kept for the rest of the session.
            if (_pieceTextureResolved) return _pieceTexture;
            _pieceTextureResolved = true;
            _pieceTexture = LoadEmbeddedTexture("MovingPlatform.diff.png", "mp_diff");
            return _pieceTexture;
        }

        /// <summary>
        /// 菜单图标用的封面贴图（嵌入资源）。
        /// </summary>
        private static Texture2D GetCoverTexture()
        {
            // Same one-shot caching as GetPieceTexture; only GetMenuIcon uses it here.
            if (_coverTextureResolved) return _coverTexture;
            _coverTextureResolved = true;
            _coverTexture = LoadEmbeddedTexture("MovingPlatform.cover.png", "mp_cover");
            return _coverTexture;
        }

        // ---------------- 材质工具 ----------------
        private static readonly Dictionary<string, Shader> ShaderCache = new Dictionary<string, Shader>();

        /// <summary>
        /// 按名查找 Shader：先 Shader.Find，找不到再扫已加载的 Shader，结果缓存。
        /// </summary>
        internal static Shader FindShader(string name)
        {
            // Null or empty names return null. A cached entry is used only while it is still
            // non-null (a destroyed Unity object compares equal to null), otherwise the lookup
            // runs again.
            if (string.IsNullOrEmpty(name)) return null;
            Shader cached;
            if (ShaderCache.TryGetValue(name, out cached) && cached != null) return cached;
            Shader shader = Shader.Find(name);
            if (shader == null)
            {
                // Resources.FindObjectsOfTypeAll also sees shaders that are loaded but that
                // Shader.Find does not return. Misses are not cached, so a missing shader is
                // searched for again on every call.
                foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (candidate != null && candidate.name == name)
                    {
                        shader = candidate;
                        break;
                    }
                }
            }
            if (shader != null) ShaderCache[name] = shader;
            return shader;
        }

        /// <summary>
        /// 销毁材质；若主纹理是本模组生成的 1×1 纯色贴图，一并销毁。
        /// </summary>
        internal static void DestroyMaterial(Material material)
        {
            // Destroys the main texture only when it is 1×1 with a name starting with "mp_", which
            // matches the textures CreateSolidTexture makes for this mod's materials. The shared
            // embedded textures and the 1×64 beam gradient are left alone, and both destroys take
            // effect at the end of the frame.
            if (material == null) return;
            if (material.HasProperty("_MainTex"))
            {
                var tex = material.GetTexture("_MainTex") as Texture2D;
                if (tex != null && tex.width == 1 && tex.height == 1 && tex.name.StartsWith("mp_", StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(tex);
            }
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// 底座环带材质：Custom/Piece + 嵌入主纹理（缺失时用黑色纯色贴图）。
        /// </summary>
        internal static Material CreateRingMaterial()
        {
            // Each call builds a new material. The shared embedded texture is used when present,
            // otherwise a new black 1×1 "mp_ring_tex", which DestroyMaterial would destroy
            // together with the material.
            var shader = FindShader("Custom/Piece");
            if (shader == null) { Log?.LogError("创建底座材质失败：找不到 Custom/Piece"); return null; }
            var tex = GetPieceTexture() ?? CreateSolidTexture(Color.black, "mp_ring_tex");
            var mat = new Material(shader)
            {
                name = "mp_ring",
                mainTexture = tex
            };
            mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            return mat;
        }

        /// <summary>
        /// Each call creates its own 1×1 texture named name + "_tex", so DestroyMaterial can remove
        /// it together with the material.
        /// </summary>
        private static Material CreateSolidMaterial(Color color, string name)
        {
            var shader = FindShader("Custom/Piece");
            if (shader == null) { Log?.LogError("纯色材质 " + name + " 创建失败：找不到 Custom/Piece"); return null; }
            var tex = CreateSolidTexture(color, name + "_tex");
            var mat = new Material(shader) { name = name, mainTexture = tex };
            mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            return mat;
        }

        /// <summary>底座材质创建失败时使用的中性灰材质</summary>
        internal static Material GetNeutralMaterial()
        {
            // Built once at grey 0.62 and then reused; a null result is not cached.
            if (_baseMaterialNeutral != null) return _baseMaterialNeutral;
            var m = CreateSolidMaterial(new Color(0.62f, 0.62f, 0.62f), "mp_base_neutral");
            _baseMaterialNeutral = m;
            return m;
        }

        // hole_fx beam 材质
        private static Material _beamMaterial;
        private static Texture2D _beamTexture;
        /// <summary>
        /// Keeps the invalid-colour warning to one per session, even if BeamColor later changes to
        /// a different invalid value.
        /// </summary>
        private static bool _beamColorWarned;

        /// <summary>
        /// 解析 BeamColor 配置；格式无效时回退白色并只警告一次。
        /// </summary>
        internal static Color GetBeamColor()
        {
            // A missing config entry passes null, which TryParseColor rejects, so the result is
            // white.
            string raw = BeamColor != null ? BeamColor.Value : null;
            Color color;
            if (TryParseColor(raw, out color)) return color;
            if (!_beamColorWarned)
            {
                _beamColorWarned = true;
                Log?.LogWarning("Effect.BeamColor 格式无效（\"" + raw + "\"），已回退白色；支持 RRGGBB / RRGGBBAA 或 R,G,B[,A]");
            }
            return Color.white;
        }

        // 支持 RRGGBB / RRGGBBAA（可带 #）或 R,G,B[,A]（0–255）
        private static bool TryParseColor(string text, out Color color)
        {
            // Comma form: each of 3 or 4 parts is read with the invariant culture, divided by 255
            // and clamped, with alpha defaulting to 1. "255,128,0" gives (1, 0.502, 0, 1), and
            // "300,0,0" clamps red to 1.
            color = Color.white;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            if (s.IndexOf(',') >= 0)
            {
                string[] parts = s.Split(',');
                if (parts.Length != 3 && parts.Length != 4) return false;
                float[] values = { 1f, 1f, 1f, 1f };
                for (int i = 0; i < parts.Length; i++)
                {
                    float v;
                    if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        return false;
                    values[i] = Mathf.Clamp01(v / 255f);
                }
                color = new Color(values[0], values[1], values[2], values[3]);
                return true;
            }
            // Hex form: leading '#' characters are removed, and only 6 or 8 hex digits are
            // accepted before "#" is put back for ColorUtility, so "FF8000" and "#FF8000" both
            // parse while the 3-digit form is rejected here.
            s = s.TrimStart('#');
            return (s.Length == 6 || s.Length == 8) && ColorUtility.TryParseHtmlString("#" + s, out color);
        }

        internal static Material GetBeamMaterial()
        {
            // After the first success this returns the cached material without reading BeamColor
            // or BeamOpacity again.
            if (_beamMaterial != null) return _beamMaterial;
            _beamTexture = CreateBeamTexture();
            if (_beamTexture == null) return null;
            string[] candidates = { "Sprites/Default", "Particles/Standard Unlit", "UI/Default" };
            foreach (var name in candidates)
            {
                var shader = FindShader(name);
                if (shader == null) continue;
                // The final alpha is the colour's alpha times BeamOpacity: an opaque colour with
                // the default 0.02 gives alpha 0.02, and the gradient texture then scales it
                // further along the beam.
                Color beamColor = GetBeamColor();
                float intensity = BeamOpacity != null ? BeamOpacity.Value : 0.02f;
                var m = new Material(shader) { name = "mp_beam", mainTexture = _beamTexture };
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", _beamTexture);
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(beamColor.r, beamColor.g, beamColor.b, beamColor.a * intensity));
                if (m.HasProperty("_RendererColor")) m.SetColor("_RendererColor", Color.white);
                // Queue 3000 is the start of Unity's transparent range, so the beam draws after
                // opaque geometry.
                m.renderQueue = 3000;
                _beamMaterial = m;
                return m;
            }
            Log?.LogWarning("洞口光柱材质创建失败：找不到可用 shader");
            return null;
        }

        // ---------------- 游戏图标（按预制体名）----------------

        /// <summary>
        /// 按预制体名取游戏自带图标：先查 ItemDrop，再查 Piece。
        /// </summary>
        internal static Sprite FindGameIcon(string prefabName)
        {
            // The name is trimmed first. The item's first icon wins; otherwise a prefab with a
            // Piece icon is used. The result is null before ObjectDB or ZNetScene exist, or when
            // neither lookup finds an icon.
            if (string.IsNullOrEmpty(prefabName)) return null;
            string key = prefabName.Trim();
            if (ObjectDB.instance != null)
            {
                var it = ObjectDB.instance.GetItemPrefab(key);
                if (it != null)
                {
                    var drop = it.GetComponent<ItemDrop>();
                    var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    if (shared != null && shared.m_icons != null && shared.m_icons.Length > 0) return shared.m_icons[0];
                }
            }
            if (ZNetScene.instance != null)
            {
                var pf = ZNetScene.instance.GetPrefab(key);
                if (pf != null)
                {
                    var p = pf.GetComponent<Piece>();
                    if (p != null && p.m_icon != null) return p.m_icon;
                }
            }
            return null;
        }

        // ---------------- 洞口光柱纹理 ----------------

        /// <summary>
        /// 1×64 竖向透明度渐变：底部淡入，向上衰减。
        /// </summary>
        private static Texture2D CreateBeamTexture()
        {
            // A white column whose alpha rises with SmoothStep over the bottom 12% and then falls
            // as (1 − n)^2.2. y = 0 gives 0, y = 7 gives about 0.76 (the peak), y = 32 about 0.21,
            // and y = 63 gives 0.
            var t = new Texture2D(1, 64, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "mp_beam_gradient";
            for (int y = 0; y < 64; y++)
            {
                float n = y / 63f;
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(n / 0.12f));
                float drop = Mathf.Pow(1f - n, 2.2f) * rise;
                t.SetPixel(0, y, new Color(1f, 1f, 1f, drop));
            }
            t.Apply();
            return t;
        }

        /// <summary>
        /// 1×1 纯色贴图。
        /// </summary>
        private static Texture2D CreateSolidTexture(Color color, string name)
        {
            // Point filtering and clamping keep the single colour exact wherever it is sampled.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = name;
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        // ---------------- 菜单图标 ----------------

        /// <summary>
        /// 菜单图标：优先用封面贴图，缺失时绘制 64px 圆环。
        /// </summary>
        private static Sprite GetMenuIcon()
        {
            // Cached after the first call. The cover texture is used whole with a centred pivot
            // when it exists.
            if (_menuIcon != null) return _menuIcon;
            var cover = GetCoverTexture();
            if (cover != null)
            {
                _menuIcon = Sprite.Create(cover, new Rect(0, 0, cover.width, cover.height),
                    new Vector2(0.5f, 0.5f));
                _menuIcon.name = "mp_menu_icon";
                return _menuIcon;
            }
            const int res = 64;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "mp_menu_icon";
            var bg = new Color(0f, 0f, 0f, 0f);
            var fg = new Color(0.85f, 0.85f, 0.85f);
            // c = 31.5 puts the centre between the middle pixels. A pixel is foreground when its
            // distance is between 19.2 and 29.44: (31, 60) is about 28.5 away and lies on the
            // ring, while the corner (0, 0) is about 44.5 away and stays transparent.
            float c = res * 0.5f - 0.5f;
            float ringOuter = 29.44f;
            float ringInner = 19.2f;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    bool onRing = d <= ringOuter && d >= ringInner;
                    tex.SetPixel(x, y, onRing ? fg : bg);
                }
            }
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f));
            sprite.name = "mp_menu_icon";
            _menuIcon = sprite;
            return sprite;
        }

        // ---------------- 嵌入贴图 ----------------
        // 破损贴图按等级缓存，常驻不销毁。
        private static readonly Texture2D[] DamageTextures = new Texture2D[DamageLevelCount];

        /// <summary>
        /// 从程序集嵌入资源加载贴图。
        /// </summary>
        private static Texture2D LoadEmbeddedTexture(string resourceName, string textureName)
        {
            // Returns null when the resource is missing or the image cannot be decoded, and logs
            // any exception and returns null. The 2×2 starting size is replaced by the image's
            // size when it loads, and Repeat wrap lets the texture tile.
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var reader = new BinaryReader(stream))
                    {
                        byte[] data = reader.ReadBytes((int)stream.Length);
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!TryLoadImage(tex, data)) return null;
                        tex.name = textureName;
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Bilinear;
                        tex.anisoLevel = 4;
                        return tex;
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.LogError("加载嵌入贴图 " + resourceName + " 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 通过反射调用 ImageConversion.LoadImage，不直接引用 ImageConversionModule。
        /// </summary>
        private static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            // Finds ImageConversion by its assembly-qualified name first, then by loading the
            // module's assembly; if either fails, the result is false rather than an exception.
            var type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (type == null)
            {
                try
                {
                    var assembly = Assembly.Load("UnityEngine.ImageConversionModule");
                    type = assembly.GetType("UnityEngine.ImageConversion");
                }
                catch (Exception) { return false; }
            }
            if (type == null) return false;

            MethodInfo method = type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // The three-argument overload is called with markNonReadable = false, which keeps the
            // texture's pixels readable on the CPU; GetDamageTexture depends on this through
            // isReadable and GetPixels32.
            object[] args = method != null
                ? new object[] { texture, bytes, false }
                : new object[] { texture, bytes };
            if (method == null)
            {
                method = type.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            }
            if (method == null) return false;

            // An exception thrown by the decoder reaches LoadEmbeddedTexture's catch; a result
            // that is not a boxed true counts as failure.
            object result = method.Invoke(null, args);
            return result is bool ok && ok;
        }

        /// <summary>
        /// 破损贴图分 8 档；由底座主纹理派生，不改动原图。
        /// </summary>
        internal const int DamageLevelCount = 8;

        /// <summary>
        /// One noise field is cached for the most recent texture size and rebuilt only when the
        /// size changes.
        /// </summary>
        private static float[] _damageMaskNoise;
        private static int _damageMaskNoiseWidth;
        private static int _damageMaskNoiseHeight;
        /// <summary>
        /// The level is clamped to 0–7 and each generated level is kept for the session. Null is
        /// returned, and not cached, when the piece texture is missing or not readable, so later
        /// calls try again.
        /// </summary>
        internal static Texture2D GetDamageTexture(int level)
        {
            level = Mathf.Clamp(level, 0, DamageLevelCount - 1);
            var cached = DamageTextures[level];
            if (cached != null) return cached;

            var source = GetPieceTexture();
            if (source == null || !source.isReadable) return null;

            int width = source.width;
            int height = source.height;
            var pixels = source.GetPixels32();
            float[] noise = GetDamageMaskNoise(width, height);
            // The threshold drops linearly from 0.70 at level 0 to 0.44 at level 7; level 3 gives
            // about 0.589. Because the noise is the same at every level, a lower threshold stains
            // a superset of the pixels stained at lower levels.
            float threshold = Mathf.Lerp(0.70f, 0.44f, level / (float)(DamageLevelCount - 1));
            var derived = new Color32[pixels.Length];
            for (int i = 0; i < derived.Length; i++)
            {
                // Stain strength ramps over 0.05 of noise above the threshold. Example: at level
                // 0, noise 0.72 gives alpha 0.4 and a blend amount of 0.34; the amount never
                // exceeds 0.85.
                float alpha = Mathf.Clamp01((noise[i] - threshold) / 0.05f);
                if (alpha <= 0f)
                {
                    derived[i] = pixels[i];
                    continue;
                }

                float amount = Mathf.Min(1f, alpha) * 0.85f;
                derived[i] = new Color32(
                    BlendChannel(pixels[i].r, DamageStainPixel.r, amount),
                    BlendChannel(pixels[i].g, DamageStainPixel.g, amount),
                    BlendChannel(pixels[i].b, DamageStainPixel.b, amount),
                    pixels[i].a);
            }

            // Copies the source's wrap, filter and aniso settings so the damaged variant samples
            // like the original; Apply(false) builds no mipmaps.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "mp_diff_damage_" + level
            };
            texture.wrapMode = source.wrapMode;
            texture.filterMode = source.filterMode;
            texture.anisoLevel = source.anisoLevel;
            texture.SetPixels32(derived);
            texture.Apply(false);
            DamageTextures[level] = texture;
            return texture;
        }

        /// <summary>
        /// The target colour every stained pixel is blended toward; the original alpha is always
        /// kept.
        /// </summary>
        private static readonly Color32 DamageStainPixel = new Color32(245, 202, 96, 255);

        /// <summary>
        /// Linear blend with rounding: from 100, to 245, t 0.34 gives 100 + 145 × 0.34 = 149.3,
        /// which rounds to 149.
        /// </summary>
        private static byte BlendChannel(byte from, byte to, float t)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(from + (to - from) * t), 0, 255);
        }

        /// <summary>
        /// Two Perlin octaves weighted 0.65 and 0.35 with fixed offsets, so the pattern is the same
        /// on every run. The index y × width + x follows the bottom-row-first order of GetPixels32.
        /// </summary>
        private static float[] GetDamageMaskNoise(int width, int height)
        {
            if (_damageMaskNoise != null && _damageMaskNoiseWidth == width && _damageMaskNoiseHeight == height)
                return _damageMaskNoise;

            _damageMaskNoiseWidth = width;
            _damageMaskNoiseHeight = height;
            var noise = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = (float)y / height;
                for (int x = 0; x < width; x++)
                {
                    float u = (float)x / width;
                    noise[y * width + x] = Mathf.PerlinNoise(u * 5f + 3.1f, v * 5f + 7.7f) * 0.65f
                        + Mathf.PerlinNoise(u * 15f + 1.7f, v * 15f + 4.3f) * 0.35f;
                }
            }
            _damageMaskNoise = noise;
            return noise;
        }

        // ---------------- 贴花 / 文字材质 ----------------

        /// <summary>
        /// 透明贴花材质：依次尝试若干内置透明 shader。
        /// </summary>
        internal static Material CreateDecalMaterial(Color tint, int renderQueue, string materialName)
        {
            // Tries each shader in order and returns a new material for the first one found,
            // tinted through _Color, or null when none exists.
            string[] candidates = { "Unlit/Transparent", "Sprites/Default", "UI/Default" };
            foreach (var name in candidates)
            {
                var shader = FindShader(name);
                if (shader == null) continue;
                var mat = new Material(shader) { name = materialName };
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                if (mat.HasProperty("_RendererColor")) mat.SetColor("_RendererColor", Color.white);
                mat.renderQueue = renderQueue;
                return mat;
            }
            return null;
        }

        /// <summary>
        /// 把字体图集读回 CPU，生成只保留 alpha 的白色图集（缓存复用）。
        /// </summary>
        private static Texture2D _textAtlasWhite;
        /// <summary>
        /// Rejects anything that is not a Texture2D larger than 2×2. The source is blitted into a
        /// linear temporary RenderTexture and read back, which works even for textures that are not
        /// CPU-readable; the previously active RenderTexture is restored and the temporary one
        /// released.
        /// </summary>
        internal static Texture2D GetTextAtlas(Texture source)
        {
            var srcTex = source as Texture2D;
            if (srcTex == null || srcTex.width <= 2 || srcTex.height <= 2) return null;

            int w = srcTex.width, h = srcTex.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(srcTex, rt);
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D readback = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            readback.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            readback.Apply();
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] pixels = readback.GetPixels32();
            UnityEngine.Object.Destroy(readback);
            if (pixels == null || pixels.Length == 0) return null;

            // One shared atlas is reused and recreated only when the size changes, so a later call
            // with a different source of the same size overwrites the pixels seen by every
            // material already using it.
            if (_textAtlasWhite == null || _textAtlasWhite.width != srcTex.width ||
                _textAtlasWhite.height != srcTex.height)
            {
                _textAtlasWhite = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, false, true)
                {
                    name = "mp_text_atlas",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
            }
            // Keeps only the alpha and makes the colour white, so the glyph colour comes entirely
            // from the material's _Color.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, pixels[i].a);
            _textAtlasWhite.SetPixels32(pixels);
            _textAtlasWhite.Apply(false);
            return _textAtlasWhite;
        }

        /// <summary>
        /// 放置板文字材质。
        /// </summary>
        internal static Material CreateTextMaterial(Font font)
        {
            // Returns null without a font material. The shader falls back to the font's own
            // shader, and the texture falls back to the raw font texture when readback fails.
            // Queue 3100 draws the text after the beam's 3000.
            if (font == null || font.material == null) return null;
            Material fontMat = font.material;
            Shader shader = FindShader("Sprites/Default") ?? FindShader("Unlit/Transparent") ?? fontMat.shader;
            var mat = new Material(shader) { name = "mp_plate_text" };
            Texture baseTexture = fontMat.mainTexture;
            Texture atlas = GetTextAtlas(baseTexture) ?? ((baseTexture != null && baseTexture.width > 2) ? baseTexture : null);
            if (atlas != null)
            {
                mat.mainTexture = atlas;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", atlas);
            }

            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_RendererColor")) mat.SetColor("_RendererColor", Color.white);
            mat.renderQueue = 3100;
            return mat;
        }
    }
}
