/*
 * Harmony prefix on Player.TryPlacePiece that runs only for pieces carrying PadBehaviour, and only
 * when the placement ghost sits more than 8 m from the player. Before the original method reads
 * the ghost, it casts a camera-forward ray up to 8 m and takes the nearest hit that is not on the
 * player or the ghost. If nothing is hit, or the hit is still over 8 m from the player, it uses 2
 * m ahead along the camera's horizontal facing instead. The choice is logged and written to the
 * ghost transform.
 */
using HarmonyLib;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// SetPlacementGhostValid 存在缺陷：当帧 rawRayValid=N 但 canPlace=Y 时，
    /// 会把 ghost KEEP 在 placedGhost 的位置（可能是异常位置，偏移很多米）。
    /// 我们 patch TryPlacePiece（最外层，Prefix），在游戏读 ghost.transform.position 之前，
    /// 如果 ghost 位置异常远离玩家（>8m），就强制拉近到相机射线命中点或 2m 前方。这样渲染 + 实际放置都用修正后位置。
    /// </summary>
    internal static class PlacementFixer
    {
        /// <summary>
        /// Built once from the private field name and then read on every call to fetch the player's
        /// current ghost.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        internal static class TryPlacePiecePatch
        {
            /// <summary>
            /// __0 is TryPlacePiece's first argument, the piece being placed.
            /// </summary>
            private static void Prefix(Player __instance, Piece __0)
            {
                Piece piece = __0;
                if (__instance == null || piece == null) return;
                // 只对远航变速道生效
                if (piece.GetComponent<PadBehaviour>() == null) return;
                GameObject ghost = PlacementGhost(__instance);
                if (ghost == null) return;

                Vector3 playerPos = __instance.transform.position;
                Vector3 ghostPos = ghost.transform.position;
                float dist = Vector3.Distance(playerPos, ghostPos);

                // A distance of exactly 8 m counts as normal and leaves the ghost untouched.
                if (dist <= 8f) return; // ghost 位置正常

                // ghost 位置异常远：强制 KEEP 到合理位置
                // 相机射线的最近命中点指向玩家视线上的可放置位置；否则退回玩家前方 2m
                Vector3 target = ghostPos;
                string mode = "keep";
                bool rayOk = false;
                const float MaxRayDist = 8f;

                // 用相机朝向做一次"最近命中"射线，忽略玩家自身和 ghost
                GameCamera gcam = GameCamera.instance;
                Transform refT = gcam != null ? gcam.transform : null;
                if (refT != null)
                {
                    Vector3 origin = refT.position;
                    Vector3 dir = refT.forward;
                    // ~0 queries every layer and triggers are skipped; RaycastAll returns hits
                    // unordered, so the loop keeps the smallest distance itself.
                    var hits = Physics.RaycastAll(origin, dir, MaxRayDist, ~0, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    foreach (var h in hits)
                    {
                        if (h.collider == null) continue;
                        // Hits on the player's or the ghost's own colliders would pin the target
                        // to them.
                        if (h.collider.transform.IsChildOf(__instance.transform)) continue;
                        if (h.collider.transform.IsChildOf(ghost.transform)) continue;
                        if (h.distance < best)
                        {
                            best = h.distance;
                            // Lifted 0.02 m off the surface along its normal.
                            target = h.point + h.normal * 0.02f;
                            mode = "cam-ray:" + h.collider.name;
                            rayOk = true;
                        }
                    }
                }

                // The ray is measured from the camera but this limit from the player position, so
                // a hit near the ray's end can still fail here.
                if (!rayOk || Vector3.Distance(playerPos, target) > MaxRayDist)
                {
                    // 退回玩家前方 2m（按相机水平朝向）
                    Vector3 fwd = refT != null ? refT.forward : Vector3.forward;
                    fwd.y = 0f;
                    // The squared length is below 0.01 when looking almost straight up or down,
                    // since flattening leaves little horizontal part; world forward is used then.
                    if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                    target = playerPos + fwd.normalized * 2f;
                    mode = rayOk ? (mode + "→clamped") : "player-forward";
                }

                MovingPlatformPlugin.Log?.LogWarning(
                    $"[放置纠正] 玩家=({playerPos.x:F1},{playerPos.y:F1},{playerPos.z:F1}) " +
                    $"原ghost=({ghostPos.x:F1},{ghostPos.y:F1},{ghostPos.z:F1}) 距玩家={dist:F1}m " +
                    $"→ 新位置=({target.x:F2},{target.y:F2},{target.z:F2}) 距玩家={Vector3.Distance(playerPos, target):F1}m 方式={mode}");

                // Because this is a prefix, the original method places the piece at this corrected
                // position.
                ghost.transform.position = target;
            }
        }
    }
}
