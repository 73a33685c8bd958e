/*
 * Welds raw vertices by snapping positions to a grid whose cell size is weldEpsilon, rewrites each
 * triangle in welded indices, and groups triangles by shared edge. It then greedily pairs
 * triangles into quads, keeps the rest as triangle faces, and finally collects the unique face
 * edges together with the faces that use them. RawToTopoVertex and each face's TriangleStarts link
 * the graph back to the raw mesh arrays. This lets the Find methods turn a raw triangle hit or a
 * local point into a face, edge or vertex. Every query is a linear scan over the built lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Builds a welded face/edge graph from a flattened runtime mesh. Pairs of adjacent
    /// coplanar triangles are merged into quads; all other triangles stay single faces.
    /// </summary>
    public sealed class EditableMeshTopology
    {
        /// <summary>
        /// One welded position; RawIndices lists every raw vertex that snapped to it, so moving
        /// this vertex means moving all of those raw vertices.
        /// </summary>
        public sealed class TopoVertex
        {
            public Vector3 Position;
            public readonly List<int> RawIndices = new List<int>();
        }
        /// <summary>
        /// A and B are welded vertex indices in the order the first face using the edge listed
        /// them.
        /// </summary>
        public sealed class TopoEdge { public int A, B; public readonly List<int> FaceIndices = new List<int>(); }
        /// <summary>
        /// TriangleStarts are offsets into mesh.triangles, three times the triangle index: one
        /// offset for a triangle face, two for a quad.
        /// </summary>
        public sealed class TopoFace { public int[] VertexIndices; public int[] TriangleStarts; public bool IsQuad => VertexIndices.Length == 4; }
        public readonly List<TopoVertex> Vertices = new List<TopoVertex>();
        public readonly List<TopoFace> Faces = new List<TopoFace>();
        public readonly List<TopoEdge> Edges = new List<TopoEdge>();
        /// <summary>
        /// Indexed by raw vertex index, and gives the welded vertex index.
        /// </summary>
        public int[] RawToTopoVertex;

        public static EditableMeshTopology Build(Mesh mesh, float weldEpsilon = 0.0005f)
        {
            // Ordering the pair makes both directions of an edge give the same key, for example
            // (7,3) and (3,7) both give 3 in the high 32 bits and 7 in the low.
            long EdgeKey(int first, int second)
            {
                if (first > second) { int swap = first; first = second; second = swap; }
                return ((long)first << 32) | (uint)second;
            }
            EditableMeshTopology result = new EditableMeshTopology();
            Vector3[] raw = mesh.vertices;
            int[] triangles = mesh.triangles;
            result.RawToTopoVertex = new int[raw.Length];
            var positions = new Dictionary<Vector3Int, int>();
            // The epsilon is floored at 0.000001 so a zero or negative value cannot divide by
            // zero. With the default, scale is 2000: x = 0.10024 rounds to cell 200, but x =
            // 0.10026 rounds to 201.
            float scale = 1f / Mathf.Max(weldEpsilon, 0.000001f);
            for (int i = 0; i < raw.Length; i++)
            {
                Vector3 p = raw[i];
                Vector3Int q = new Vector3Int(Mathf.RoundToInt(p.x * scale), Mathf.RoundToInt(p.y * scale), Mathf.RoundToInt(p.z * scale));
                // The first raw vertex to land in a cell sets the welded position; later vertices
                // in that cell keep it.
                if (!positions.TryGetValue(q, out int vi)) { vi = result.Vertices.Count; result.Vertices.Add(new TopoVertex { Position = p }); positions[q] = vi; }
                result.Vertices[vi].RawIndices.Add(i);
                result.RawToTopoVertex[i] = vi;
            }
            int triCount = triangles.Length / 3;
            var tris = new int[triCount][];
            var normals = new Vector3[triCount];
            for (int t = 0; t < triCount; t++)
            {
                int a = triangles[t * 3], b = triangles[t * 3 + 1], c = triangles[t * 3 + 2];
                tris[t] = new[] { result.RawToTopoVertex[a], result.RawToTopoVertex[b], result.RawToTopoVertex[c] };
                Vector3 p0 = result.Vertices[tris[t][0]].Position, p1 = result.Vertices[tris[t][1]].Position, p2 = result.Vertices[tris[t][2]].Position;
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                // Degenerate triangles get a zero normal, so their dot product is 0 and they never
                // pass the coplanar test.
                normals[t] = n.sqrMagnitude > 0.000000000001f ? n.normalized : Vector3.zero;
            }
            var edgeTris = new Dictionary<long, List<int>>();
            for (int t = 0; t < triCount; t++) for (int e = 0; e < 3; e++)
            {
                long key = EdgeKey(tris[t][e], tris[t][(e + 1) % 3]);
                if (!edgeTris.TryGetValue(key, out var list)) { list = new List<int>(); edgeTris[key] = list; }
                // The key is created even for an edge whose ends welded together, so the lookup in
                // the merge pass always finds an entry.
                if (tris[t][e] != tris[t][(e + 1) % 3]) list.Add(t);
            }
            var used = new bool[triCount];
            for (int t = 0; t < triCount; t++)
            {
                if (used[t]) continue;
                int[] tri = tris[t];
                // A triangle collapsed by welding is marked used here and therefore never becomes
                // a face.
                if (tri[0] == tri[1] || tri[1] == tri[2] || tri[0] == tri[2]) { used[t] = true; continue; }
                bool merged = false;
                for (int e = 0; e < 3 && !merged; e++)
                {
                    int a = tri[e], b = tri[(e + 1) % 3];
                    var list = edgeTris[EdgeKey(a, b)];
                    // Only edges shared by exactly two triangles can merge; boundary edges and
                    // edges used by three or more triangles are skipped.
                    if (list.Count != 2) continue;
                    int other = list[0] == t ? list[1] : list[0];
                    // A dot product of at least 0.999 means the normals are within about 2.6
                    // degrees of each other.
                    if (used[other] || Vector3.Dot(normals[t], normals[other]) < 0.999f) continue;
                    int[] otherTri = tris[other]; int opposite = -1;
                    foreach (int v in otherTri) if (v != a && v != b) { opposite = v; break; }
                    if (opposite < 0) continue;
                    int apex = tri[(e + 2) % 3];
                    // The order apex, a, opposite, b keeps triangle t's own edges apex→a and
                    // b→apex, and leaves out the shared diagonal a–b, so the edge pass never
                    // records it.
                    result.Faces.Add(new TopoFace { VertexIndices = new[] { apex, a, opposite, b }, TriangleStarts = new[] { t * 3, other * 3 } });
                    // The first qualifying edge wins, so the quads produced depend on triangle
                    // order.
                    used[t] = used[other] = merged = true;
                }
            }
            // Leftover triangles are added after all quads, so quad faces come first in Faces.
            for (int t = 0; t < triCount; t++) if (!used[t]) result.Faces.Add(new TopoFace { VertexIndices = (int[])tris[t].Clone(), TriangleStarts = new[] { t * 3 } });
            var edges = new Dictionary<long, TopoEdge>();
            for (int f = 0; f < result.Faces.Count; f++)
            {
                int[] faceVerts = result.Faces[f].VertexIndices;
                for (int i = 0; i < faceVerts.Length; i++)
                {
                    int a = faceVerts[i], b = faceVerts[(i + 1) % faceVerts.Length];
                    if (a == b) continue;
                    long key = EdgeKey(a, b);
                    // A new edge takes the direction in which the first face that uses it listed
                    // its two vertices.
                    if (!edges.TryGetValue(key, out TopoEdge edge)) { edge = new TopoEdge { A = a, B = b }; edges[key] = edge; result.Edges.Add(edge); }
                    if (!edge.FaceIndices.Contains(f)) edge.FaceIndices.Add(f);
                }
            }
            return result;
        }

        public int FindNearestVertex(Vector3 localPoint)
        {
            int best = -1; float bestDistance = float.MaxValue;
            // The comparison uses squared distance, ties keep the lower index, and the result is
            // -1 when there are no vertices.
            for (int i = 0; i < Vertices.Count; i++) { float d = (Vertices[i].Position - localPoint).sqrMagnitude; if (d < bestDistance) { bestDistance = d; best = i; } }
            return best;
        }

        /// <summary>
        /// Takes a triangle offset, not a triangle index: for example, triangle 5 is looked up as
        /// 15. Triangles dropped as degenerate return -1.
        /// </summary>
        public int FindFaceContainingTriangle(int triangleStart)
        {
            for (int f = 0; f < Faces.Count; f++) foreach (int start in Faces[f].TriangleStarts) if (start == triangleStart) return f;
            return -1;
        }

        public int FindNearestEdgeOnFace(int faceIndex, Vector3 localPoint)
        {
            int[] verts = Faces[faceIndex].VertexIndices; int bestEdge = -1; float best = float.MaxValue;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 a = Vertices[verts[i]].Position, b = Vertices[verts[(i + 1) % verts.Length]].Position;
                float d = DistanceToSegment(localPoint, a, b);
                if (d < best)
                {
                    best = d;
                    // EdgeKey is local to Build, so the same ordered key is rebuilt here and
                    // matched against Edges by linear search, giving -1 if no edge matches.
                    long key = verts[i] < verts[(i + 1) % verts.Length] ? ((long)verts[i] << 32) | (uint)verts[(i + 1) % verts.Length] : ((long)verts[(i + 1) % verts.Length] << 32) | (uint)verts[i];
                    bestEdge = Edges.FindIndex(edge => (edge.A < edge.B ? ((long)edge.A << 32) | (uint)edge.B : ((long)edge.B << 32) | (uint)edge.A) == key);
                }
            }
            return bestEdge;
        }

        public static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            // A segment of near-zero length is treated as the single point a.
            Vector3 ab = b - a; float len = ab.sqrMagnitude; if (len < 0.000000001f) return Vector3.Distance(point, a);
            // Clamping keeps the projection on the segment: with a=(0,0,0), b=(2,0,0) and point
            // (3,1,0), t is 1.5, clamped to 1, giving distance √2.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / len); return Vector3.Distance(point, a + ab * t);
        }
    }
}
