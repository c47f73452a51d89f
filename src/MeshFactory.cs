/*
 * Builds the mod's meshes in code: a square base slab with a round hole, a flat disc plate, an
 * open cylinder beam and flat square quads. Each builder pushes vertices, each with its normal and
 * UV, into a MeshData collector, then adds quads or triangles with a facing direction, and the
 * collector picks the winding from that direction. ToMesh bakes the arrays and bounds into a Mesh.
 * The base and plate meshes are built lazily into static fields and rebuilt once destroyed, beams
 * are cached per length, and every quad is a new mesh. All round geometry uses the same
 * Segments-step directions, so the rings line up.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// 程序生成的网格：底座圆环板、平台圆盘、洞口光柱、图标贴片。
    /// 所有网格都带法线与包围盒（平台的 MeshCollider 靠包围盒被射线检测到）。
    /// </summary>
    internal static class MeshFactory
    {
        // 圆周分段数：取 8 的倍数，使 45° 方向的顶点正好落在外方形四角
        private const int Segments = 48;
        private const float BaseHalfSize = 1f;       // 底座外方形半边长（2m × 2m）
        private const float HoleRadius = 0.9f;       // 中央圆洞半径（与 12 个环带碰撞体围出的洞一致）
        private const float BaseThickness = 0.0807f; // 底座厚度：y 0 → 0.0807
        private const float PlateRadius = 0.89f;     // 平台半径，略小于洞口
        private const float PlateThickness = 0.0693f; // 平台厚度：上表面 y 0，下表面 y -0.0693
        private const float BeamRadius = 0.85f;      // 光柱半径，在洞口之内

        /// <summary>
        /// These caches are filled lazily by the BaseMesh and PlateMesh properties.
        /// </summary>
        private static Mesh _baseMesh;
        private static Mesh _plateMesh;
        // 光柱按长度共享网格
        private static readonly Dictionary<float, Mesh> BeamMeshes = new Dictionary<float, Mesh>();

        /// <summary>
        /// 底座：2m × 2m、厚 0.0807 的方板，中央开半径 0.9 的圆洞；只生成一次。
        /// </summary>
        internal static Mesh BaseMesh
        {
            get
            {
                // 被销毁的网格按 Unity 语义等于 null，届时重建
                if (_baseMesh == null) _baseMesh = BuildBaseMesh();
                return _baseMesh;
            }
        }

        /// <summary>
        /// 平台：半径 0.89 的圆盘，上表面在 y 0，下表面在 y -0.0693；只生成一次。
        /// </summary>
        internal static Mesh PlateMesh
        {
            get
            {
                if (_plateMesh == null) _plateMesh = BuildPlateMesh();
                return _plateMesh;
            }
        }

        /// <summary>
        /// 光柱：半径 0.85 的开口圆筒，从 y 0 到 y = length；UV 的 v 在底部为 0、顶部为 1。
        /// 同一长度共用一个网格。
        /// </summary>
        internal static Mesh GetBeamMesh(float length)
        {
            Mesh mesh;
            // A cached mesh that has been destroyed compares equal to null, so it falls through,
            // is rebuilt and replaces its entry. Keys compare as exact floats, so 2 and 2.0001
            // produce two meshes.
            if (BeamMeshes.TryGetValue(length, out mesh) && mesh != null) return mesh;

            var data = new MeshData();
            // There are Segments + 1 columns. The last column repeats the first position with u =
            // 1, so the texture wraps without a seam. Column i holds a bottom vertex at index 2i
            // and a top vertex at 2i+1.
            for (int i = 0; i <= Segments; i++)
            {
                Vector3 dir = Direction(i);
                float u = i / (float)Segments;
                data.Add(dir * BeamRadius, dir, new Vector2(u, 0f));
                data.Add(dir * BeamRadius + Vector3.up * length, dir, new Vector2(u, 1f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int b = i * 2;
                // Joins bottom i, top i, top i+1 and bottom i+1, facing outward along the middle
                // direction of the segment.
                data.Quad(b, b + 1, b + 3, b + 2, Mid(i));
            }

            // The name keeps up to three decimals, so a length of 2.5 gives "mp_beam_2.5".
            mesh = data.ToMesh("mp_beam_" + length.ToString("0.###", CultureInfo.InvariantCulture));
            BeamMeshes[length] = mesh;
            return mesh;
        }

        /// <summary>
        /// 新建一个 size × size、居中、朝上的 XZ 平面贴片（每次调用都是独立网格，RefreshIcon 会改写其 UV）。
        /// 顶点顺序：(min,min)、(max,min)、(max,max)、(min,max)，与 RefreshIcon 的 uv 数组对应。
        /// </summary>
        internal static Mesh CreateQuad(float size)
        {
            // h is half the size, so size 1 puts the corners at ±0.5.
            float h = size * 0.5f;
            var data = new MeshData();
            data.Add(new Vector3(-h, 0f, -h), Vector3.up, new Vector2(0f, 0f));
            data.Add(new Vector3(h, 0f, -h), Vector3.up, new Vector2(1f, 0f));
            data.Add(new Vector3(h, 0f, h), Vector3.up, new Vector2(1f, 1f));
            data.Add(new Vector3(-h, 0f, h), Vector3.up, new Vector2(0f, 1f));
            data.Quad(0, 1, 2, 3, Vector3.up);
            return data.ToMesh("mp_quad");
        }

        private static Mesh BuildBaseMesh()
        {
            var data = new MeshData();

            // 上、下表面：每段是 内圆点 → 外方形点 的四边形
            for (int face = 0; face < 2; face++)
            {
                // Face 0 is the top at BaseThickness facing up, and face 1 is the bottom at y 0
                // facing down. Because Triangle picks the winding from the normal, the same index
                // order works for both faces.
                float y = face == 0 ? BaseThickness : 0f;
                Vector3 normal = face == 0 ? Vector3.up : Vector3.down;
                int start = data.Count;
                for (int i = 0; i < Segments; i++)
                {
                    // Each direction pushes its hole-edge point and then its square-edge point, so
                    // pair i sits at start + 2i.
                    data.Add(Lift(Direction(i) * HoleRadius, y), normal, PlanarUv(Direction(i) * HoleRadius));
                    data.Add(Lift(SquarePoint(i), y), normal, PlanarUv(SquarePoint(i)));
                }
                for (int i = 0; i < Segments; i++)
                {
                    int a = start + i * 2;
                    // The index wraps with (i + 1) % Segments, so the last segment closes onto the
                    // first without duplicate vertices. Planar UVs need no seam here.
                    int b = start + ((i + 1) % Segments) * 2;
                    data.Quad(a, a + 1, b + 1, b, normal);
                }
            }

            // 洞壁：法线指向洞心
            int inner = data.Count;
            // The hole wall, like the beam, gets one extra column so its u runs from 0 to 1
            // without a seam.
            for (int i = 0; i <= Segments; i++)
            {
                Vector3 p = Direction(i) * HoleRadius;
                float u = i / (float)Segments;
                data.Add(p, -Direction(i), new Vector2(u, 0f));
                // At the top, v is BaseThickness × 0.5 = 0.04035. This keeps the same 2 m per UV
                // unit scale as PlanarUv.
                data.Add(Lift(p, BaseThickness), -Direction(i), new Vector2(u, BaseThickness * 0.5f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = inner + i * 2;
                // -Mid(i) points toward the centre of the hole.
                data.Quad(a, a + 1, a + 3, a + 2, -Mid(i));
            }

            // 外壁：每段都落在方形的一条边上，用该边的平面法线
            for (int i = 0; i < Segments; i++)
            {
                // Segments is a multiple of 8, so the corners at 45° fall on vertices. Each pair
                // of consecutive square points therefore lies on one straight edge. Every segment
                // gets four vertices of its own, so each face keeps a flat normal.
                Vector3 p0 = SquarePoint(i);
                Vector3 p1 = SquarePoint(i + 1);
                Vector3 edge = p1 - p0;
                // This vector is perpendicular to the edge in the XZ plane. It is flipped when it
                // points toward the centre, and p0 + p1 points from the centre toward the middle
                // of the edge.
                Vector3 normal = new Vector3(edge.z, 0f, -edge.x).normalized;
                if (Vector3.Dot(normal, p0 + p1) < 0f) normal = -normal;
                float u0 = i / (float)Segments;
                float u1 = (i + 1) / (float)Segments;
                int a = data.Count;
                data.Add(p0, normal, new Vector2(u0, 0f));
                data.Add(Lift(p0, BaseThickness), normal, new Vector2(u0, BaseThickness * 0.5f));
                data.Add(Lift(p1, BaseThickness), normal, new Vector2(u1, BaseThickness * 0.5f));
                data.Add(p1, normal, new Vector2(u1, 0f));
                data.Quad(a, a + 1, a + 2, a + 3, normal);
            }

            return data.ToMesh("mp_base_ring");
        }

        private static Mesh BuildPlateMesh()
        {
            var data = new MeshData();

            // 上、下圆面：中心点扇形
            for (int face = 0; face < 2; face++)
            {
                // The plate's top surface is at y 0 and its bottom at -PlateThickness, the reverse
                // of the base, whose slab rises from y 0.
                float y = face == 0 ? 0f : -PlateThickness;
                Vector3 normal = face == 0 ? Vector3.up : Vector3.down;
                int center = data.Count;
                // A centre vertex comes first, then Segments rim vertices. Triangle i joins the
                // centre, rim i and rim i+1, and the last triangle wraps back to rim 0.
                data.Add(new Vector3(0f, y, 0f), normal, PlanarUv(Vector3.zero));
                for (int i = 0; i < Segments; i++)
                {
                    Vector3 p = Direction(i) * PlateRadius;
                    data.Add(Lift(p, y), normal, PlanarUv(p));
                }
                for (int i = 0; i < Segments; i++)
                    data.Triangle(center, center + 1 + i, center + 1 + (i + 1) % Segments, normal);
            }

            // 侧壁：法线朝外
            int side = data.Count;
            // Each column holds the bottom vertex and then the top vertex. v at the top is
            // PlateThickness × 0.5, the same scale as the base walls.
            for (int i = 0; i <= Segments; i++)
            {
                Vector3 p = Direction(i) * PlateRadius;
                float u = i / (float)Segments;
                data.Add(Lift(p, -PlateThickness), Direction(i), new Vector2(u, 0f));
                data.Add(p, Direction(i), new Vector2(u, PlateThickness * 0.5f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = side + i * 2;
                data.Quad(a, a + 1, a + 3, a + 2, Mid(i));
            }

            return data.ToMesh("mp_plate");
        }

        // 第 i 个分段点的水平单位方向（i = Segments 时回到起点）
        private static Vector3 Direction(int i)
        {
            // i % Segments makes Direction(Segments) exactly equal to Direction(0), so the closing
            // column lands on the same position. The angle turns from +X toward +Z, and i = 12
            // gives roughly (0, 0, 1).
            float angle = 2f * Mathf.PI * (i % Segments) / Segments;
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }

        // 第 i 段与第 i+1 段方向的中间方向（用于判定四边形朝向）
        private static Vector3 Mid(int i)
        {
            // This is used only as a facing, so only the sign of its dot product with a triangle's
            // normal matters.
            return (Direction(i) + Direction(i + 1)).normalized;
        }

        // 沿第 i 个方向射出，与外方形边界的交点（y 0）
        private static Vector3 SquarePoint(int i)
        {
            Vector3 dir = Direction(i);
            // Dividing by the larger absolute component puts the point on |x| = 1 or |z| = 1. At i
            // = 6 (45°), dir is (0.707, 0, 0.707), reach is 0.707 and the point is the corner (1,
            // 0, 1). At i = 0 the point is (1, 0, 0).
            float reach = Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.z));
            return dir * (BaseHalfSize / reach);
        }

        private static Vector3 Lift(Vector3 p, float y)
        {
            return new Vector3(p.x, y, p.z);
        }

        // 俯视平面贴图：2m 对应一个 UV 单位，底座与平台共用同一比例
        private static Vector2 PlanarUv(Vector3 p)
        {
            // x = -1 maps to 0 and x = 1 maps to 1, so the 2 m base spans the full texture. The
            // plate's 0.89 radius covers about 0.055 to 0.945.
            return new Vector2(p.x * 0.5f + 0.5f, p.z * 0.5f + 0.5f);
        }

        /// <summary>
        /// 顶点/法线/UV/三角形的收集器。
        /// </summary>
        private sealed class MeshData
        {
            /// <summary>
            /// These are parallel lists: entry k of the vertex, normal and UV lists describes
            /// vertex k.
            /// </summary>
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            /// <summary>
            /// This is the index the next Add will receive. Builders record it to mark where a
            /// block of vertices starts.
            /// </summary>
            internal int Count { get { return _vertices.Count; } }

            internal void Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                _vertices.Add(position);
                _normals.Add(normal);
                _uvs.Add(uv);
            }

            // Unity 正面为顺时针：三角形 (a,b,c) 的正面法线是 Cross(b-a, c-a)。
            // 按给定朝向自动选择绕序，避免手写顺序出错。
            internal void Triangle(int a, int b, int c, Vector3 facing)
            {
                Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                // A zero-area triangle, or a facing perpendicular to the triangle, keeps the given
                // order.
                if (Vector3.Dot(n, facing) >= 0f)
                {
                    _triangles.Add(a); _triangles.Add(b); _triangles.Add(c);
                }
                else
                {
                    _triangles.Add(a); _triangles.Add(c); _triangles.Add(b);
                }
            }

            // 顶点按四边形边界依次给出（a→b→c→d）
            internal void Quad(int a, int b, int c, int d, Vector3 facing)
            {
                // The quad is split along the diagonal a–c, and each half picks its own winding.
                Triangle(a, b, c, facing);
                Triangle(a, c, d, facing);
            }

            internal Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                // Vertices are assigned before triangles, because Unity checks triangle indices
                // against the current vertex array. Normals are supplied, so only the bounds are
                // recalculated.
                mesh.vertices = _vertices.ToArray();
                mesh.normals = _normals.ToArray();
                mesh.uv = _uvs.ToArray();
                mesh.triangles = _triangles.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
