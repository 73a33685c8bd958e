// Stand-in for Unity's engine: Mesh keeps its vertex data and triangles; normals and bounds are recalculated for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        Vector3[] normalArray;
        Color[] colorArray;
        Vector2[][] uvChannels = new Vector2[8][];
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>Every mesh here keeps its data on the CPU.</summary>
        public bool isReadable => true;
        public int vertexCount => vertexArray.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(Array.Empty<int>()); topologies.Add(MeshTopology.Triangles); }
                if (subMeshes.Count > value) { subMeshes.RemoveRange(value, subMeshes.Count - value); topologies.RemoveRange(value, topologies.Count - value); }
            }
        }

        /// <summary>Like Unity, the getters hand out copies and a missing channel reads as an empty array.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => SetVertices(value);
        }

        public Vector3[] normals { get => Channel(normalArray); set => Assign(ref normalArray, value, "normals"); }
        public Color[] colors { get => Channel(colorArray); set => Assign(ref colorArray, value, "colors"); }
        public Vector2[] uv { get => Channel(uvChannels[0]); set => Assign(ref uvChannels[0], value, "uv"); }

        /// <summary>The triangle submeshes' indices, one after the other; setting it makes a single submesh.</summary>
        public int[] triangles
        {
            get => TriangleSubmeshes().SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; topologies = new List<MeshTopology> { MeshTopology.Triangles }; RecalculateBounds(); }
        }

        IEnumerable<int[]> TriangleSubmeshes() => subMeshes.Where((_, i) => topologies[i] == MeshTopology.Triangles);

        static T[] Channel<T>(T[] data) => data == null ? Array.Empty<T>() : (T[])data.Clone();

        /// <summary>Unity refuses a channel whose length is not the vertex count (an empty array removes it).</summary>
        void Assign<T>(ref T[] field, T[] data, string channel)
        {
            if (data == null || data.Length == 0) field = null;
            else if (data.Length == vertexArray.Length) field = (T[])data.Clone();
            else Debug.LogError($"Mesh.{channel} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray());

        void SetVertices(Vector3[] data)
        {
            data = (Vector3[])(data ?? Array.Empty<Vector3>()).Clone();
            // Unity refuses more vertices than 16-bit indices can address and keeps the old ones.
            if (indexFormat == IndexFormat.UInt16 && data.Length > 65535) { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65000 vertices."); return; }
            // A new vertex count resizes the other channels, as Unity's vertex buffer does.
            if (data.Length != vertexArray.Length)
            {
                if (normalArray != null) Array.Resize(ref normalArray, data.Length);
                if (colorArray != null) Array.Resize(ref colorArray, data.Length);
                for (int i = 0; i < uvChannels.Length; i++) if (uvChannels[i] != null) Array.Resize(ref uvChannels[i], data.Length);
            }
            vertexArray = data;
            RecalculateBounds();
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => Assign(ref uvChannels[channel], uvs.ToArray(), channel == 0 ? "uv" : "uv" + (channel + 1));

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true) => SetTriangles(inTriangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds = true)
        {
            SetIndices(inTriangles, MeshTopology.Triangles, submesh);
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>Lines and points submeshes are kept for drawing; they are not triangles (normals, colliders).</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            subMeshes[submesh] = (int[])indices.Clone();
            topologies[submesh] = topology;
        }

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public void Clear()
        {
            vertexArray = Array.Empty<Vector3>();
            normalArray = null;
            colorArray = null;
            uvChannels = new Vector2[8][];
            subMeshes = new List<int[]> { Array.Empty<int>() };
            topologies = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the face normals of the triangles using the vertex.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] tris in TriangleSubmeshes())
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // The cross product's length is twice the triangle's area: that is the weight.
                    Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        /// <summary>Tangents only feed normal-mapped shading, and nothing is drawn here.</summary>
        public void RecalculateTangents() { }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.vertexArray = (Vector3[])vertexArray.Clone();
            copy.normalArray = (Vector3[])normalArray?.Clone();
            copy.colorArray = (Color[])colorArray?.Clone();
            copy.uvChannels = uvChannels.Select(c => (Vector2[])c?.Clone()).ToArray();
            copy.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            copy.topologies = topologies.ToList();
            return copy;
        }
    }
}
