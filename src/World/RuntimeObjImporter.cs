/*
 * Loads a Wavefront OBJ file from disk into a Unity Mesh at runtime and reports any failure as a
 * message instead of throwing. TryLoad checks the path, extension and size, then streams the
 * lines, collecting positions, texture coordinates and normals and turning each face line into fan
 * triangles. Vertex gives each distinct position/texcoord/normal index triple one output vertex
 * and reuses it through a string-keyed map. All other line types, including materials and groups,
 * are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TorreTor.World
{
    public static class RuntimeObjImporter
    {
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes.
        /// </summary>
        private const long MaxFileBytes = 25 * 1024 * 1024;
        public static bool TryLoad(string path, out Mesh mesh, out string error)
        {
            mesh = null; error = "";
            if (string.IsNullOrWhiteSpace(path)) { error = "Choose an OBJ file first."; return false; }
            // Surrounding whitespace and then double quotes are removed, so a pasted quoted path
            // is accepted.
            path = path.Trim().Trim('"');
            if (!File.Exists(path)) { error = "The model file could not be found."; return false; }
            if (!string.Equals(Path.GetExtension(path), ".obj", StringComparison.OrdinalIgnoreCase)) { error = "This importer currently supports .obj models."; return false; }
            if (new FileInfo(path).Length > MaxFileBytes) { error = "That model is larger than the 25 MB prototype limit."; return false; }
            try
            {
                var positions = new List<Vector3>(); var uvs = new List<Vector2>(); var sourceNormals = new List<Vector3>();
                var vertices = new List<Vector3>(); var vertexUvs = new List<Vector2>(); var outNormals = new List<Vector3>(); var triangles = new List<int>();
                var map = new Dictionary<string, int>();
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) continue;
                    // Numbers are parsed with the invariant culture, so "1.5" reads the same in
                    // every locale; malformed numbers throw and are caught below.
                    if (p[0] == "v" && p.Length >= 4) positions.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                    else if (p[0] == "vt" && p.Length >= 3) uvs.Add(new Vector2(F(p[1]), F(p[2])));
                    else if (p[0] == "vn" && p.Length >= 4) sourceNormals.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                    else if (p[0] == "f" && p.Length >= 4)
                    {
                        var face = new List<int>();
                        for (int i = 1; i < p.Length; i++) face.Add(Vertex(p[i], positions, uvs, sourceNormals, vertices, vertexUvs, outNormals, map));
                        // Fan triangulation from the first corner: corners 0 to 4 give (0,1,2),
                        // (0,2,3) and (0,3,4).
                        for (int i = 1; i < face.Count - 1; i++) { triangles.Add(face[0]); triangles.Add(face[i]); triangles.Add(face[i + 1]); }
                    }
                }
                if (vertices.Count == 0 || triangles.Count == 0) { error = "The OBJ did not contain usable faces."; return false; }
                mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
                // Meshes with more than 65535 vertices switch to 32-bit indices, because 16-bit
                // indices cannot address them.
                if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
                if (vertexUvs.Count == vertices.Count) mesh.SetUVs(0, vertexUvs);
                // Normals from the file are used only when every output vertex received one;
                // otherwise Unity computes them.
                if (sourceNormals.Count > 0 && outNormals.Count == vertices.Count) mesh.SetNormals(outNormals); else mesh.RecalculateNormals();
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return true;
            }
            catch (Exception ex) { error = "Could not import this OBJ: " + ex.Message; return false; }
        }
        private static int Vertex(string token, List<Vector3> sp, List<Vector2> st, List<Vector3> sn, List<Vector3> v, List<Vector2> uv, List<Vector3> n, Dictionary<string, int> map)
        {
            string[] parts = token.Split('/');
            int pi = Index(parts[0], sp.Count);
            // An empty middle field, as in "3//5", means the corner has no texture coordinate.
            int ti = parts.Length > 1 && parts[1].Length > 0 ? Index(parts[1], st.Count) : -1;
            int ni = parts.Length > 2 ? Index(parts[2], sn.Count) : -1;
            // The key uses resolved zero-based indices, so "1/1" and a negative form that points
            // at the same data share one vertex.
            string key = pi + "/" + ti + "/" + ni;
            if (map.TryGetValue(key, out int idx)) return idx;
            if (pi < 0 || pi >= sp.Count) throw new FormatException("A face uses a missing vertex.");
            // A corner without a normal adds none, so the normals list then falls short of the
            // vertices and normals are computed.
            int outIndex = v.Count; v.Add(sp[pi]); uv.Add(ti >= 0 && ti < st.Count ? st[ti] : Vector2.zero); if (ni >= 0 && ni < sn.Count) n.Add(sn[ni]);
            map[key] = outIndex; return outIndex;
        }
        /// <summary>
        /// OBJ indices start at 1, and negative indices count back from the end: with 10 entries, 3
        /// gives 2 and -1 gives 9.
        /// </summary>
        private static int Index(string text, int count) { int i = int.Parse(text, CultureInfo.InvariantCulture); return i >= 0 ? i - 1 : count + i; }
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
