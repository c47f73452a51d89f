/*
 * Gives the ground point under a player: its X and Z with the bottom of its capsule collider as Y.
 */
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>プレイヤーの足元座標取得の共有ヘルパ。</summary>
    internal static class PlayerUtil
    {
        /// <summary>
        /// プレイヤーの足元座標（コライダー底面 = 接地点）を返す。取得経路はこの1箇所に集約する。
        /// </summary>
        internal static Vector3 GetFootPosition(Player player)
        {
            if (player == null)
            {
                // A null player yields the origin.
                return Vector3.zero;
            }

            Vector3 pos = player.transform.position;
            CapsuleCollider capsule = player.GetComponentInChildren<CapsuleCollider>();
            if (capsule != null)
            {
                Bounds b = capsule.bounds;
                return new Vector3(pos.x, b.min.y, pos.z);
            }

            // With no capsule, the transform position is used unchanged.
            return pos;
        }
    }
}
