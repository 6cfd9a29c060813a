// Stand-in for Rhino's RhinoCommon (Rhino is a CAD system that is not to be had here): polygon meshes
// of triangles and quads, with the list operations and clean-ups the plug-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;

        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public bool IsQuad { get { return C != D; } }

        internal int[] Corners() { return IsQuad ? new[] { A, B, C, D } : new[] { A, B, C }; }
    }

    public class MeshingParameters
    {
        // 0 leaves each face one cell.
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public bool JaggedSeams { get; set; }
        public bool SimplePlanes { get; set; }

        public static MeshingParameters Default { get { return new MeshingParameters(); } }
        /// <summary>
        /// Coarse gives the same all-zero settings as Default in this stub, whereas in Rhino the
        /// Coarse preset has its own settings that give fewer, larger mesh faces than Default.
        /// </summary>
        public static MeshingParameters Coarse { get { return new MeshingParameters(); } }
    }

    public class MeshList<T>
    {
        internal List<T> Items = new List<T>();

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index]; } }
    }

    public class MeshVertexList : MeshList<Point3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexList(Mesh mesh) { _mesh = mesh; }

        public int Add(Point3d p)
        {
            Items.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
            return Items.Count - 1;
        }

        // Merges vertices at the same position into the first of them.
        public bool CombineIdentical(bool ignoreNormals, bool ignoreColors)
        {
            // Both flags are ignored here, so vertices merge on position alone; Rhino keeps
            // vertices with differing normals or colours apart unless the matching ignore flag is
            // true.
            var first = new Dictionary<Tuple<float, float, float>, int>();
            var remap = new int[Items.Count];
            var keep = new List<int>();
            for (int i = 0; i < Items.Count; i++)
            {
                // + 0f folds -0 into 0.
                var key = Tuple.Create(Items[i].X + 0f, Items[i].Y + 0f, Items[i].Z + 0f);
                int at;
                if (!first.TryGetValue(key, out at))
                {
                    at = keep.Count;
                    first[key] = at;
                    keep.Add(i);
                }
                remap[i] = at;
            }
            if (keep.Count == Items.Count) return false;
            _mesh.Reindex(keep, remap);
            return true;
        }
    }

    public class MeshFaceList : MeshList<MeshFace>
    {
        public int AddFace(int a, int b, int c)
        {
            Items.Add(new MeshFace(a, b, c));
            return Items.Count - 1;
        }

        public int AddFace(int a, int b, int c, int d)
        {
            Items.Add(new MeshFace(a, b, c, d));
            return Items.Count - 1;
        }

        public bool ConvertQuadsToTriangles()
        {
            var result = new List<MeshFace>();
            foreach (MeshFace f in Items)
            {
                result.Add(new MeshFace(f.A, f.B, f.C));
                if (f.IsQuad) result.Add(new MeshFace(f.A, f.C, f.D));
            }
            bool changed = result.Count != Items.Count;
            Items = result;
            return changed;
        }
    }

    public class MeshVertexNormalList : MeshList<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

        // Each vertex gets the area-weighted mean of its faces' normals.
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh.Vertices.Count];
            foreach (MeshFace f in _mesh.Faces.Items)
            {
                Vector3d n = _mesh.AreaNormal(f);
                foreach (int v in f.Corners()) sums[v] = sums[v] + n;
            }
            Items = new List<Vector3f>();
            foreach (Vector3d s in sums) Items.Add(Mesh.Unit(s));
            return true;
        }
    }

    public class MeshFaceNormalList : MeshList<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }

        public bool ComputeFaceNormals()
        {
            Items = new List<Vector3f>();
            foreach (MeshFace f in _mesh.Faces.Items) Items.Add(Mesh.Unit(_mesh.AreaNormal(f)));
            return true;
        }
    }

    public class MeshVertexColorList : MeshList<Color>
    {
        private readonly Mesh _mesh;

        internal MeshVertexColorList(Mesh mesh) { _mesh = mesh; }

        public bool CreateMonotoneMesh(Color baseColor)
        {
            Items = new List<Color>();
            for (int i = 0; i < _mesh.Vertices.Count; i++) Items.Add(baseColor);
            return true;
        }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public MeshVertexNormalList Normals { get; private set; }
        public MeshFaceNormalList FaceNormals { get; private set; }
        public MeshVertexColorList VertexColors { get; private set; }

        internal Point3d P(int i) { return new Point3d(Vertices.Items[i]); }

        // Twice the face area, along its normal (a quad by its diagonals).
        internal Vector3d AreaNormal(MeshFace f)
        {
            return f.IsQuad
                ? Vector3d.CrossProduct(P(f.C) - P(f.A), P(f.D) - P(f.B))
                : Vector3d.CrossProduct(P(f.B) - P(f.A), P(f.C) - P(f.A));
        }

        internal static Vector3f Unit(Vector3d v)
        {
            v.Unitize();
            return new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        }

        // Keeps the listed vertices (with their normals and colours) and points each face's corners at remap[old].
        internal void Reindex(List<int> keep, int[] remap)
        {
            Vertices.Items = Pick(Vertices.Items, keep);
            Normals.Items = Pick(Normals.Items, keep);
            VertexColors.Items = Pick(VertexColors.Items, keep);
            var faces = new List<MeshFace>();
            foreach (MeshFace f in Faces.Items) faces.Add(new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]));
            Faces.Items = faces;
        }

        // Per-vertex lists stay only while they have an entry for every vertex.
        private List<T> Pick<T>(List<T> items, List<int> keep)
        {
            var result = new List<T>();
            if (items.Count != Vertices.Items.Count) return result;
            foreach (int i in keep) result.Add(items[i]);
            return result;
        }

        public bool Compact()
        {
            var remap = new int[Vertices.Count];
            for (int i = 0; i < remap.Length; i++) remap[i] = -1;
            var keep = new List<int>();
            foreach (MeshFace f in Faces.Items)
            {
                foreach (int v in f.Corners())
                {
                    if (remap[v] >= 0) continue;
                    remap[v] = keep.Count;
                    keep.Add(v);
                }
            }
            keep.Sort();
            for (int i = 0; i < keep.Count; i++) remap[keep[i]] = i;
            Reindex(keep, remap);
            return true;
        }

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool normals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            bool colours = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            if (normals) Normals.Items.AddRange(other.Normals.Items);
            else Normals.Items.Clear();
            if (colours) VertexColors.Items.AddRange(other.VertexColors.Items);
            else VertexColors.Items.Clear();
            foreach (MeshFace f in other.Faces.Items)
            {
                Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            }
            FaceNormals.Items.Clear();
        }

        // Splits each vertex between groups of its faces that meet across edges creased by more than the angle.
        public bool Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            var faceNormals = new List<Vector3d>();
            foreach (MeshFace f in Faces.Items) faceNormals.Add(AreaNormal(f));
            var incident = new List<int>[Vertices.Count];
            for (int i = 0; i < incident.Length; i++) incident[i] = new List<int>();
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                foreach (int v in Faces.Items[fi].Corners()) incident[v].Add(fi);
            }

            bool normals = Normals.Count == Vertices.Count;
            for (int v = 0; v < incident.Length; v++)
            {
                List<int> around = incident[v];
                var group = new int[around.Count];
                for (int i = 0; i < group.Length; i++) group[i] = i;
                for (int i = 0; i < around.Count; i++)
                {
                    for (int j = i + 1; j < around.Count; j++)
                    {
                        if (!ShareEdge(Faces.Items[around[i]], Faces.Items[around[j]], v)) continue;
                        if (Vector3d.VectorAngle(faceNormals[around[i]], faceNormals[around[j]]) > angleToleranceRadians) continue;
                        int gi = Root(group, i), gj = Root(group, j);
                        if (gi != gj) group[Math.Max(gi, gj)] = Math.Min(gi, gj);
                    }
                }

                // The first group keeps the vertex; every other group gets a copy.
                var copies = new Dictionary<int, int>();
                for (int i = 0; i < around.Count; i++)
                {
                    int g = Root(group, i);
                    if (g == Root(group, 0)) continue;
                    int copy;
                    if (!copies.TryGetValue(g, out copy))
                    {
                        copy = Vertices.Items.Count;
                        Vertices.Items.Add(Vertices.Items[v]);
                        if (normals) Normals.Items.Add(Normals.Items[v]);
                        copies[g] = copy;
                    }
                    MeshFace f = Faces.Items[around[i]];
                    Faces.Items[around[i]] = new MeshFace(
                        f.A == v ? copy : f.A, f.B == v ? copy : f.B, f.C == v ? copy : f.C, f.D == v ? copy : f.D);
                }
            }
            if (modifyNormals || !normals) Normals.ComputeNormals();
            VertexColors.Items.Clear();
            return true;
        }

        private static int Root(int[] group, int i)
        {
            while (group[i] != i) i = group[i];
            return i;
        }

        private static bool ShareEdge(MeshFace a, MeshFace b, int v)
        {
            foreach (int x in a.Corners())
            {
                if (x != v && Array.IndexOf(b.Corners(), x) >= 0) return true;
            }
            return false;
        }

        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.Vertices.Items.AddRange(Vertices.Items);
            m.Faces.Items.AddRange(Faces.Items);
            m.Normals.Items.AddRange(Normals.Items);
            m.FaceNormals.Items.AddRange(FaceNormals.Items);
            m.VertexColors.Items.AddRange(VertexColors.Items);
            return m;
        }

        internal override IEnumerable<Point3d> Points()
        {
            for (int i = 0; i < Vertices.Count; i++) yield return P(i);
        }

        internal override bool Map(Func<Point3d, Point3d> move)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Point3d p = move(P(i));
                Vertices.Items[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            if (Normals.Count > 0) Normals.ComputeNormals();
            if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        // One mesh per brep face.
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            var result = new List<Mesh>();
            foreach (BrepFace face in brep.Faces) result.Add(face.ToMesh(meshingParameters.MaximumEdgeLength));
            return result.ToArray();
        }
    }
}
