/*
 * Keeps a base piece's settings in its ZDO and turns them into behaviour. Reads go through the Zdo
 * property, which falls back to defaults when there is no ZDO. ApplyEdit writes every setting at
 * once, then asks PadRegistry to rebuild and HoleEffectController to reapply. The static All list
 * tracks live bases for pair-name counts. Every frame, health is mapped to a damage level, and the
 * ring texture changes only when the level does.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// 底座：配对名、步高、朝向与放置板展示设置都存进底座的 ZDO（随存档保存、同步给其他玩家）。
    /// 悬停提示 E 打开编辑面板；受损时圆环显示破损贴图。
    /// </summary>
    public class PadBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>所有存活的底座（Awake 加入，OnDestroy 移除）。</summary>
        internal static readonly List<PadBehaviour> All = new List<PadBehaviour>();

        // 步高范围与面板一致
        private const float MinStep = 0f;
        private const float MaxStep = 3f;
        private const float DefaultStep = 2f;

        // ZDO 键
        private const string KeyPairName = "mp_pair";
        private const string KeyStep = "mp_step";
        private const string KeyDirection = "mp_dir";
        private const string KeyIcon = "mp_icon";
        private const string KeyPlateText = "mp_text";
        private const string KeyIconX = "mp_icon_x";
        private const string KeyIconZ = "mp_icon_z";
        private const string KeyTextX = "mp_text_x";
        private const string KeyTextZ = "mp_text_z";
        private const string KeyTextSize = "mp_text_size";
        private const string KeyTextColor = "mp_text_color";

        /// <summary>
        /// This is looked up lazily by Zdo rather than in Awake.
        /// </summary>
        private ZNetView _nview;
        private WearNTear _wearNTear;
        private Renderer _ringRenderer;
        /// <summary>
        /// The ring's own material copy is made on the first texture change and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material _ringMaterial;
        // -1 = 完好；否则为当前破损等级
        private int _wearLevel = -1;

        // 自身 Awake 之前也能读（HoleEffectController.OnEnable 先读 IsUp）
        private ZDO Zdo
        {
            get
            {
                // Once found, the ZNetView is kept. GetZDO can still return null, and every reader
                // then uses its default.
                if (_nview == null) _nview = GetComponent<ZNetView>();
                return _nview != null ? _nview.GetZDO() : null;
            }
        }

        /// <summary>
        /// Any stored value below zero means -1. A missing ZDO or key means 1, which is up.
        /// LaunchSign turns this into ±1.
        /// </summary>
        internal int Direction => Zdo != null && Zdo.GetInt(KeyDirection, 1) < 0 ? -1 : 1;
        internal bool IsUp => Direction > 0;
        internal float LaunchSign => IsUp ? 1f : -1f;

        private void Awake()
        {
            // Entries are added in Awake and removed in OnDestroy. Readers still skip null
            // entries.
            All.Add(this);
            _wearNTear = GetComponent<WearNTear>();
            Transform ring = transform.Find("ring");
            // Without a ring child, _ringRenderer stays null and UpdateWear does nothing.
            if (ring != null) _ringRenderer = ring.GetComponent<Renderer>();
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_ringMaterial != null)
            {
                MovingPlatformPlugin.DestroyMaterial(_ringMaterial);
                _ringMaterial = null;
            }
        }

        private void Update()
        {
            UpdateWear();
        }

        // ---------------- 设置读取 ----------------

        internal string GetPairName() => GetString(KeyPairName);
        internal float GetStep() => Zdo != null ? Zdo.GetFloat(KeyStep, DefaultStep) : DefaultStep;
        internal string GetIconName() => GetString(KeyIcon);
        internal string GetPlateText() => GetString(KeyPlateText);
        /// <summary>
        /// NaN marks a value as unset, so callers can tell it apart from a stored 0.
        /// </summary>
        internal float GetIconX() => GetUnsetNaN(KeyIconX);
        internal float GetIconZ() => GetUnsetNaN(KeyIconZ);
        internal float GetTextX() => GetUnsetNaN(KeyTextX);
        internal float GetTextZ() => GetUnsetNaN(KeyTextZ);
        internal float GetTextSize() => GetUnsetNaN(KeyTextSize);
        internal string GetTextColorHex() => GetString(KeyTextColor);

        /// <summary>板停靠所依据的点：底座轴线上的底面（枢轴，环带碰撞体所在平面）。</summary>
        internal Vector3 GetDeckPoint() => transform.position;

        private string GetString(string key) => Zdo != null ? Zdo.GetString(key, string.Empty) : string.Empty;
        private float GetUnsetNaN(string key) => Zdo != null ? Zdo.GetFloat(key, float.NaN) : float.NaN;

        // ---------------- 设置写入 ----------------

        internal void ApplyEdit(string name, float step, string iconName, string plateText, int direction,
            float iconX, float iconZ, float textX, float textZ, float textSize, string textColorHex)
        {
            ZDO zdo = Zdo;
            // Without a ZDO nothing is written and no refresh is requested.
            if (zdo == null) return;
            zdo.Set(KeyPairName, name ?? string.Empty);
            // The step is clamped, so 5 becomes 3 and -1 becomes 0. The direction is stored as ±1.
            // Positions and size are stored as given, so passing NaN marks them unset again.
            zdo.Set(KeyStep, ClampStep(step));
            zdo.Set(KeyDirection, direction < 0 ? -1 : 1);
            zdo.Set(KeyIcon, iconName ?? string.Empty);
            zdo.Set(KeyPlateText, plateText ?? string.Empty);
            zdo.Set(KeyIconX, iconX);
            zdo.Set(KeyIconZ, iconZ);
            zdo.Set(KeyTextX, textX);
            zdo.Set(KeyTextZ, textZ);
            zdo.Set(KeyTextSize, textSize);
            zdo.Set(KeyTextColor, textColorHex ?? string.Empty);

            // 配对名/步高/朝向可能变了：重建平台，光柱随朝向翻转
            PadRegistry.RequestRefresh();
            // Applies the new direction to the hole effect at once.
            var effect = GetComponent<HoleEffectController>();
            if (effect != null) effect.ApplyConfig();
        }

        /// <summary>除 exclude 外持有该配对名的底座数。</summary>
        internal static int CountPairName(string name, PadBehaviour exclude)
        {
            int count = 0;
            foreach (var pad in All)
            {
                // Names compare exactly. An empty name counts every other base that has no name.
                if (pad != null && pad != exclude && pad.GetPairName() == name) count++;
            }
            return count;
        }

        internal static float ClampStep(float step) => Mathf.Clamp(step, MinStep, MaxStep);

        // ---------------- 破损显示 ----------------

        /// <summary>按生命比例取破损等级：完好为 -1，受损越重等级越高（0–7）。</summary>
        internal static int DamageLevel(float healthPercentage)
        {
            // With eight levels, health 0.5 gives floor(0.5 × 8) = 4, health 0.99 gives 0, and
            // health 0 gives 8, which is clamped to 7.
            if (healthPercentage >= 1f) return -1;
            int level = Mathf.FloorToInt((1f - healthPercentage) * MovingPlatformPlugin.DamageLevelCount);
            return Mathf.Clamp(level, 0, MovingPlatformPlugin.DamageLevelCount - 1);
        }

        private void UpdateWear()
        {
            if (_wearNTear == null || _ringRenderer == null) return;
            int level = DamageLevel(_wearNTear.GetHealthPercentage());
            // Textures are swapped only when the level changes, not every frame.
            if (level == _wearLevel) return;

            Texture2D texture = level < 0 ? MovingPlatformPlugin.GetPieceTexture() : MovingPlatformPlugin.GetDamageTexture(level);
            // If the texture is missing, _wearLevel is left unchanged, so the swap is tried again
            // next frame.
            if (texture == null) return;
            _wearLevel = level;
            // 首次受损时给圆环一份自己的材质，不改共享材质
            if (_ringMaterial == null) _ringMaterial = _ringRenderer.material;
            if (_ringMaterial == null) return;
            _ringMaterial.mainTexture = texture;
            // The texture is also set on _MainTex explicitly when the shader has that property.
            if (_ringMaterial.HasProperty("_MainTex")) _ringMaterial.SetTexture("_MainTex", texture);
        }

        // ---------------- 悬停 / 交互 ----------------

        public string GetHoverName() => Lang.T("base_name");

        public string GetHoverText()
        {
            return GetHoverName() + "\n[<color=yellow>E</color>] " + Lang.T("hover_set");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // 长按不重复打开
            if (hold) return false;
            // Opens the edit panel for this base.
            PadEditPanel.Open(this);
            return true;
        }

        /// <summary>
        /// Items can't be used on a base.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
