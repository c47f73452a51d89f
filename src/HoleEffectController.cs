/*
 * Drives the light and beam under a child named "hole_fx". Each enabled instance registers itself
 * in a static list, and ApplyAll pushes changed plugin settings to every entry. ApplyConfig
 * orients the beam up or down from the pad, sizes the beam mesh and light range, and tints the
 * beam material and light. Update rechecks visibility every quarter second, from the effect toggle
 * and the local player's distance.
 */
using UnityEngine;

namespace MovingPlatform
{
    internal class HoleEffectController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between visibility checks; 0.25 gives about four checks per second instead of
        /// one per frame.
        /// </summary>
        private const float VisibilityInterval = 0.25f;
        /// <summary>
        /// World-space distance from the local player below which the effect is shown.
        /// </summary>
        private const float VisibleRange = 25f;

        // 可见性检查的注册表
        private static readonly System.Collections.Generic.List<HoleEffectController> Active
            = new System.Collections.Generic.List<HoleEffectController>();

        private Transform _fx;
        private Transform _beam;
        private Transform _lightTransform;
        private Light _light;
        private MeshFilter _beamFilter;
        private float _nextVisibilityCheck;
        /// <summary>
        /// Starts at -1 so the first ApplyConfig never matches a configured length and always
        /// assigns a beam mesh.
        /// </summary>
        private float _appliedLength = -1f;
        private bool _effectEnabled = true; // 洞口效果开关，由 ApplyConfig 刷新

        private void Awake()
        {
            _fx = transform.Find("hole_fx");
            // Without "hole_fx" the component disables itself, so Update stops and the _fx null
            // guards in ApplyConfig and UpdateVisibility return early.
            if (_fx == null)
            {
                enabled = false;
                return;
            }

            _lightTransform = _fx.Find("light");
            if (_lightTransform != null) _light = _lightTransform.GetComponent<Light>();
            _beam = _fx.Find("beam");
            if (_beam != null) _beamFilter = _beam.GetComponent<MeshFilter>();
        }

        private void OnEnable()
        {
            // 自注册
            if (!Active.Contains(this)) Active.Add(this);
            // Awake has already resolved _fx here, so a re-enabled controller picks up settings
            // changed while it was off.
            if (_fx != null) ApplyConfig();
        }

        /// <summary>
        /// Unregistering keeps ApplyAll from reaching disabled controllers.
        /// </summary>
        private void OnDisable() => Active.Remove(this);

        private void Update()
        {
            if (Time.time < _nextVisibilityCheck) return;
            _nextVisibilityCheck = Time.time + VisibilityInterval;
            UpdateVisibility();
        }

        internal static void ApplyAll()
        {
            foreach (var controller in Active.ToArray()) // 快照：迭代中列表可能被修改
            {
                // Destroyed Unity objects compare equal to null, so stale entries in the snapshot
                // are skipped.
                if (controller != null) controller.ApplyConfig();
            }
        }

        internal void ApplyConfig()
        {
            if (_fx == null) return;

            // A missing config entry counts as enabled.
            _effectEnabled = MovingPlatformPlugin.HoleEffect == null || MovingPlatformPlugin.HoleEffect.Value;

            var pad = GetComponent<PadBehaviour>();
            // Without a PadBehaviour the pad is treated as facing up.
            var isUp = pad == null || pad.IsUp;

            const float ceilingOffset = 0.0807f;
            // Evaluates to 0, so a downward beam sits at the pad origin while an upward one sits
            // 0.0807 above it.
            const float floorOffset = ceilingOffset - 0.0807f;
            float length = MovingPlatformPlugin.HoleEffectLength != null ? MovingPlatformPlugin.HoleEffectLength.Value : 3.5f;
            var color = MovingPlatformPlugin.GetBeamColor();

            if (_beam != null)
            {
                _beam.localPosition = new Vector3(0f, isUp ? ceilingOffset : floorOffset, 0f);
                // A 180-degree turn about X points the same beam mesh downward.
                _beam.localRotation = isUp ? Quaternion.identity : Quaternion.Euler(180f, 0f, 0f);
            }

            if (_lightTransform != null)
            {
                // The light sits 0.3 past the beam origin in the facing direction: 0.3807 when up,
                // -0.3 when down.
                _lightTransform.localPosition = new Vector3(0f, (isUp ? ceilingOffset : floorOffset) + (isUp ? 0.3f : -0.3f), 0f);
            }

            // 光柱长度共享网格缓存
            if (_beamFilter != null && !Mathf.Approximately(_appliedLength, length))
            {
                _appliedLength = length;
                _beamFilter.sharedMesh = MeshFactory.GetBeamMesh(length);
            }

            // 透明度是颜色透明度乘以配置的倍率
            var beamMaterial = MovingPlatformPlugin.GetBeamMaterial();
            if (beamMaterial != null && beamMaterial.HasProperty("_Color"))
            {
                var opacity = MovingPlatformPlugin.BeamOpacity != null ? MovingPlatformPlugin.BeamOpacity.Value : 0.02f;
                // Example: colour alpha 1 and default opacity 0.02 give a beam alpha of 0.02.
                beamMaterial.SetColor("_Color", new Color(color.r, color.g, color.b, color.a * opacity));
            }

            if (_light != null)
            {
                _light.enabled = MovingPlatformPlugin.HoleLight == null || MovingPlatformPlugin.HoleLight.Value;
                // The light takes the beam colour without its alpha.
                _light.color = new Color(color.r, color.g, color.b);
                _light.intensity = MovingPlatformPlugin.HoleEffectIntensity != null ? MovingPlatformPlugin.HoleEffectIntensity.Value : 1f;
                // Range follows beam length with a floor of 2: length 3.5 gives 3.15, length 1
                // gives 2.
                _light.range = Mathf.Max(2f, length * 0.9f);
            }

            // Applying visibility at once means a toggled setting shows without waiting for the
            // next throttled Update.
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (_fx == null) return;

            var player = Player.m_localPlayer;
            // With no local player only the effect toggle decides.
            var visible = _effectEnabled && (player == null || Vector3.Distance(player.transform.position, transform.position) < VisibleRange);
            // SetActive is called only on an actual change.
            if (_fx.gameObject.activeSelf != visible) _fx.gameObject.SetActive(visible);
        }
    }
}
