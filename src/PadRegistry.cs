/*
 * Keeps one plate for each pair name shared by exactly two pads. Tick runs Scan at most once every
 * 0.5 seconds, unless RequestRefresh has marked the registry dirty. Scan re-activates inactive
 * pads and drops destroyed ones from PadBehaviour.All, then groups pads by name, creates or
 * re-links plates for groups of two, and destroys plates whose name no longer has a complete pair.
 * The Plates dictionary is the state that GetPlateForPad and AllPlates read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// 配对注册表：按配对名匹配两个底座，保证每对底座恰好对应一块圆平台。
    /// 扫描是幂等的，可以随时调用重建平台。
    /// </summary>
    public static class PadRegistry
    {
        private const float ScanInterval = 0.5f;

        // 定时扫描：底座丢失后靠这个自愈恢复平台
        private static float _nextScan;
        /// <summary>
        /// Keyed by pair name, holding at most one plate per name.
        /// </summary>
        private static readonly Dictionary<string, PlateBehaviour> Plates = new Dictionary<string, PlateBehaviour>();
        /// <summary>
        /// Starts true so the first Tick scans immediately.
        /// </summary>
        private static bool _dirty = true;

        internal static IEnumerable<PlateBehaviour> AllPlates => Plates.Values;

        /// <summary>
        /// A linear search over all plates that returns null when the pad belongs to no plate.
        /// </summary>
        internal static PlateBehaviour GetPlateForPad(PadBehaviour pad)
        {
            if (pad == null) return null;
            foreach (var plate in Plates.Values)
                if (plate != null && plate.HasPad(pad)) return plate;
            return null;
        }

        /// <summary>底座配对名/步高/朝向变更后调用，下一帧立即重建</summary>
        public static void RequestRefresh() => _dirty = true;

        public static void Tick()
        {
            // Example: a scan at time 10.0 sets the next scan to 10.5, and a RequestRefresh at
            // 10.1 makes the next Tick scan anyway.
            if (!_dirty && Time.time < _nextScan) return;
            _dirty = false;
            _nextScan = Time.time + ScanInterval;
            Scan();
        }

        private static void Scan()
        {
            // Tick has already cleared _dirty, so a scan skipped here is retried only after the
            // interval.
            if (!MovingPlatformPlugin.WorldReady) return;
            if (ZNetScene.instance == null || Player.m_localPlayer == null) return;

            // 自愈：清掉已销毁的底座引用，重新激活被停用的底座
            var padSnapshot = PadBehaviour.All.ToArray();
            // The snapshot lets destroyed pads be removed from All while the loop iterates over
            // the copy.
            foreach (var pad in padSnapshot)
            {
                if (pad == null) { PadBehaviour.All.Remove(pad); continue; }
                if (!pad.gameObject.activeSelf)
                {
                    MovingPlatformPlugin.Log?.LogWarning("[底座] " + pad.name + " 处于未激活状态，重新激活");
                    pad.gameObject.SetActive(true);
                }
            }

            // 1) 按配对名分组
            var groups = new Dictionary<string, List<PadBehaviour>>(StringComparer.Ordinal);
            foreach (var pad in padSnapshot)
            {
                if (pad == null) continue;
                var pairName = pad.GetPairName();
                if (string.IsNullOrEmpty(pairName)) continue;

                List<PadBehaviour> list;
                if (!groups.TryGetValue(pairName, out list))
                {
                    list = new List<PadBehaviour>();
                    groups[pairName] = list;
                }
                list.Add(pad);
            }

            // 2) 每个完整配对对应一块平台（名额上限两个，正常不会出现 3 个及以上）
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in groups)
            {
                // A group of one, or of three or more, is left out of wanted, so step 3 removes
                // any plate it already had.
                if (group.Value.Count != 2) continue;

                wanted.Add(group.Key);
                var first = group.Value[0];
                var second = group.Value[1];

                PlateBehaviour plate;
                // A stored plate that Unity has destroyed is rebuilt; a failed creation is not
                // stored, so it is attempted again on the next scan.
                if (!Plates.TryGetValue(group.Key, out plate) || plate == null)
                {
                    plate = PlateBehaviour.Create(first, second, group.Key);
                    if (plate != null) Plates[group.Key] = plate;
                    else MovingPlatformPlugin.Log?.LogWarning("配对 \"" + group.Key + "\" 生成圆平台失败");
                }
                else
                {
                    // Re-linking lets an existing plate pick up pad objects that were replaced.
                    plate.SetPads(first, second);
                }
            }

            // 3) 清理不再完整的平台（配对名改了 / 底座被删 / 重名）
            var stale = new List<string>();
            foreach (var entry in Plates)
                if (entry.Value == null || !wanted.Contains(entry.Key)) stale.Add(entry.Key);

            foreach (var key in stale)
            {
                var plate = Plates[key];
                if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);
                Plates.Remove(key);
            }
        }
    }
}
