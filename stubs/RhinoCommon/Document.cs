// Stand-in for Rhino's RhinoCommon (Rhino is a CAD system that is not to be had here): an in-memory
// document with layers, objects and block definitions, and block instances that refer to them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        public RhinoDoc()
        {
            ModelAbsoluteTolerance = 0.001;
            Layers = new LayerTable();
            Objects = new ObjectTable();
            Views = new ViewTable();
            InstanceDefinitions = new InstanceDefinitionTable();
        }

        // The host makes a document and sets it here, as Rhino does on opening one.
        public static RhinoDoc ActiveDoc { get; set; }

        public double ModelAbsoluteTolerance { get; set; }
        public LayerTable Layers { get; private set; }
        public ObjectTable Objects { get; private set; }
        public ViewTable Views { get; private set; }
        public InstanceDefinitionTable InstanceDefinitions { get; private set; }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource
    {
        ColorFromLayer,
        ColorFromObject,
        ColorFromMaterial,
        ColorFromParent
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public int Index { get; internal set; }
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }

        internal ObjectAttributes Copy() { return (ObjectAttributes)MemberwiseClone(); }
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectEnumeratorSettings() { NormalObjects = true; }

        public bool NormalObjects { get; set; }
        public bool LockedObjects { get; set; }
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ReferenceObjects { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = Guid.NewGuid();
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; private set; }
        public ObjectAttributes Attributes { get; private set; }
        public GeometryBase Geometry { get; private set; }
        public string Name { get { return Attributes.Name; } }
    }

    public class InstanceDefinition
    {
        private RhinoObject[] _objects;

        internal InstanceDefinition(string name, RhinoObject[] objects)
        {
            Id = Guid.NewGuid();
            Name = name;
            _objects = objects;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// A definition here never reports itself deleted, unlike Rhino, where a deleted instance
        /// definition gives true until it is purged or undeleted.
        /// </summary>
        public bool IsDeleted { get { return false; } }

        public RhinoObject[] GetObjects() { return (RhinoObject[])_objects.Clone(); }

        internal void SetObjects(RhinoObject[] objects) { _objects = objects; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer>();

        public int Count { get { return _layers.Count; } }
        public Layer this[int index] { get { return _layers[index]; } }

        public Layer FindName(string name)
        {
            return _layers.Find(l => l.Name == name);
        }

        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || FindName(layer.Name) != null) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }
    }

    // Every object here is a normal one: none is locked, hidden or a reference, and deleted ones are gone.
    public class ObjectTable
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        // A snapshot, so the caller may delete while it walks it.
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            return settings.NormalObjects ? _objects.ToArray() : new RhinoObject[0];
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            return _objects.RemoveAll(o => o.Id == objectId) > 0;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) { return Add(brep, attributes); }

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) { return Add(mesh, attributes); }

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var o = new RhinoObject(geometry.Duplicate(), (attributes ?? new ObjectAttributes()).Copy());
            _objects.Add(o);
            return o.Id;
        }
    }

    public class ViewTable
    {
        // No viewport is drawn by this stand-in.
        public void Redraw() { }
    }

    public class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();

        public int Count { get { return _definitions.Count; } }
        public InstanceDefinition this[int index] { get { return _definitions[index]; } }

        public InstanceDefinition FindId(Guid id)
        {
            return _definitions.Find(d => d.Id == id);
        }

        // Stores copies of the geometry with the base point moved to the definition's origin.
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry)
        {
            // The description argument is ignored in this stub, while Rhino keeps it as the
            // definition's Description.
            if (string.IsNullOrEmpty(name) || _definitions.Exists(d => d.Name == name)) return -1;
            _definitions.Add(new InstanceDefinition(name, Copies(geometry, basePoint)));
            return _definitions.Count - 1;
        }

        // Replaces the definition's geometry with copies, in its own coordinates.
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry)
        {
            if (idefIndex < 0 || idefIndex >= _definitions.Count) return false;
            _definitions[idefIndex].SetObjects(Copies(newGeometry, Point3d.Origin));
            return true;
        }

        private static RhinoObject[] Copies(IEnumerable<GeometryBase> geometry, Point3d basePoint)
        {
            var objects = new List<RhinoObject>();
            foreach (GeometryBase g in geometry)
            {
                GeometryBase copy = g.Duplicate();
                copy.Transform(Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z));
                objects.Add(new RhinoObject(copy, new ObjectAttributes()));
            }
            return objects.ToArray();
        }
    }
}

namespace Rhino.Geometry
{
    // A block instance: a definition id and the transform that places it.
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; private set; }
        public Transform Xform { get; private set; }

        public override GeometryBase Duplicate() { return new InstanceReferenceGeometry(ParentIdefId, Xform); }

        public override bool Transform(Transform xform)
        {
            Xform = Rhino.Geometry.Transform.Multiply(xform, Xform);
            return true;
        }

        // The definition's geometry in the active document, placed.
        internal override IEnumerable<Point3d> Points()
        {
            InstanceDefinition d = RhinoDoc.ActiveDoc == null ? null : RhinoDoc.ActiveDoc.InstanceDefinitions.FindId(ParentIdefId);
            if (d == null) yield break;
            foreach (RhinoObject o in d.GetObjects())
            {
                foreach (Point3d p in o.Geometry.Points()) yield return Xform * p;
            }
        }

        // A block cannot be bent point by point.
        internal override bool Map(Func<Point3d, Point3d> move) { return false; }
    }
}
