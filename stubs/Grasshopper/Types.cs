// Stand-in for Grasshopper (Rhino's visual programming host, not to be had here): data trees and the
// "goo" wrappers that carry values through them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public GH_Path(params int[] indices) { Indices = (int[])indices.Clone(); }

        public int[] Indices { get; private set; }
        public int Length { get { return Indices.Length; } }

        public override string ToString() { return "{" + string.Join(";", Indices) + "}"; }
        public override bool Equals(object obj) { return obj is GH_Path && obj.ToString() == ToString(); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    // Branches keep the order in which their paths were first appended to.
    public class GH_Structure<T> where T : Grasshopper.Kernel.Types.IGH_Goo
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths { get { return _paths.AsReadOnly(); } }

        public int DataCount
        {
            get
            {
                int n = 0;
                foreach (List<T> b in _branches.Values) n += b.Count;
                return n;
            }
        }

        // Grasshopper's Branch[path] indexer, as C# sees it.
        public List<T> get_Branch(GH_Path path)
        {
            List<T> branch;
            return _branches.TryGetValue(path, out branch) ? branch : null;
        }

        public void Append(T data, GH_Path path)
        {
            if (!_branches.ContainsKey(path))
            {
                _paths.Add(path);
                _branches[path] = new List<T>();
            }
            _branches[path].Add(data);
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        IGH_Goo Duplicate();
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        BoundingBox GetBoundingBox(Transform xform);
        IGH_GeometricGoo Transform(Transform xform);
        IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public T Value { get; set; }

        public virtual bool IsValid { get { return Value != null; } }
        public virtual string TypeName { get { return typeof(T).Name; } }
        public virtual string TypeDescription { get { return TypeName; } }
        public virtual IGH_Goo Duplicate() { return (IGH_Goo)MemberwiseClone(); }
        public virtual object ScriptVariable() { return Value; }
        public override string ToString() { return Value == null ? "Null" : Value.ToString(); }
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public override IGH_Goo Duplicate()
        {
            var goo = (GH_GeometricGoo<T>)MemberwiseClone();
            if (Value != null) goo.Value = (T)Value.Duplicate();
            return goo;
        }

        public virtual BoundingBox Boundingbox { get { return Value == null ? BoundingBox.Empty : Value.GetBoundingBox(true); } }

        public virtual IGH_GeometricGoo DuplicateGeometry() { return (IGH_GeometricGoo)Duplicate(); }

        public virtual BoundingBox GetBoundingBox(Transform xform) { return Transform(xform).Boundingbox; }

        public virtual IGH_GeometricGoo Transform(Transform xform)
        {
            var goo = (GH_GeometricGoo<T>)Duplicate();
            if (goo.Value != null) goo.Value.Transform(xform);
            return goo;
        }

        public virtual IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            var goo = (GH_GeometricGoo<T>)Duplicate();
            if (goo.Value != null) xmorph.Morph(goo.Value);
            return goo;
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh(Mesh mesh) : base(mesh) { }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep(Brep brep) : base(brep) { }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve(Curve curve) : base(curve) { }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d point) : base(point) { }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane(Plane plane) : base(plane) { }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour(Color colour) : base(colour) { }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String(string text) : base(text) { }
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper(object value) : base(value) { }
    }

    public static class GH_Convert
    {
        // Wraps a raw value in the goo type Grasshopper uses for it; other values go in an object wrapper.
        public static IGH_Goo ToGoo(object data)
        {
            if (data == null || data is IGH_Goo) return (IGH_Goo)data;
            if (data is Mesh) return new GH_Mesh((Mesh)data);
            if (data is Brep) return new GH_Brep((Brep)data);
            if (data is Curve) return new GH_Curve((Curve)data);
            if (data is Point3d) return new GH_Point((Point3d)data);
            if (data is Plane) return new GH_Plane((Plane)data);
            if (data is Color) return new GH_Colour((Color)data);
            if (data is string) return new GH_String((string)data);
            // Integers, numbers and booleans end up here as GH_ObjectWrapper. Grasshopper's
            // GH_Convert.ToGoo gives GH_Integer, GH_Number and GH_Boolean for them.
            return new GH_ObjectWrapper(data);
        }
    }
}
