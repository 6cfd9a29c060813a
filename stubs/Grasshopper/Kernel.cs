// Stand-in for Grasshopper (Rhino's visual programming host, not to be had here): plug-in loading,
// components with their parameters, and the data access a solve goes through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort
    }

    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public enum GH_RuntimeMessageLevel
    {
        Blank,
        Remark,
        Warning,
        Error
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name { get { return ""; } }
        public virtual string Description { get { return ""; } }
        public virtual string AuthorName { get { return ""; } }
        public virtual string AuthorContact { get { return ""; } }
        public virtual string Version { get { return ""; } }
        public virtual Bitmap Icon { get { return null; } }
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        GH_Structure<IGH_Goo> VolatileData { get; }
        void AddSource(IGH_Param source);
        void AddVolatileData(GH_Path path, int index, object data);
        void ClearData();
    }

    public class GH_Param : IGH_Param
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();

        public GH_Param() { VolatileData = new GH_Structure<IGH_Goo>(); }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources { get { return _sources; } }
        public GH_Structure<IGH_Goo> VolatileData { get; internal set; }

        // A wire from another parameter's output into this one.
        public void AddSource(IGH_Param source) { _sources.Add(source); }

        // Puts the value, wrapped as goo, at that index of the branch.
        public void AddVolatileData(GH_Path path, int index, object data)
        {
            List<IGH_Goo> branch = VolatileData.get_Branch(path);
            if (branch != null && index < branch.Count) branch[index] = GH_Convert.ToGoo(data);
            else VolatileData.Append(GH_Convert.ToGoo(data), path);
        }

        public void ClearData() { VolatileData = new GH_Structure<IGH_Goo>(); }
    }

    public class GH_ComponentParamServer
    {
        public GH_ComponentParamServer()
        {
            Input = new List<IGH_Param>();
            Output = new List<IGH_Param>();
        }

        public List<IGH_Param> Input { get; private set; }
        public List<IGH_Param> Output { get; private set; }
    }

    public abstract class GH_ParamManager
    {
        private readonly List<IGH_Param> _params;

        internal GH_ParamManager(List<IGH_Param> list) { _params = list; }

        public int ParamCount { get { return _params.Count; } }
        public IGH_Param this[int index] { get { return _params[index]; } }
        public IGH_Param Param(int index) { return _params[index]; }

        public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            _params.Add(param);
            return _params.Count - 1;
        }

        private int Add(string name, string nickname, string description, GH_ParamAccess access)
        {
            return AddParameter(new GH_Param(), name, nickname, description, access);
        }

        /// <summary>
        /// Every Add...Parameter here creates a plain GH_Param, so incoming data is never converted
        /// to the named type. Grasshopper instead creates a typed parameter, such as Param_Brep for
        /// a Brep parameter.
        /// </summary>
        public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<IGH_Param> list) : base(list) { }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<IGH_Param> list) : base(list) { }
    }

    public abstract class GH_Component
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public GH_ComponentParamServer Params { get; private set; }

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon { get { return null; } }
        public Bitmap Icon_24x24 { get { return Icon; } }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return _messages.FindAll(m => m.Key == level).ConvertAll(m => m.Value);
        }

        // Each wired input takes the data of its sources, in wiring order.
        public void CollectData()
        {
            foreach (IGH_Param input in Params.Input)
            {
                if (input.Sources.Count == 0) continue;
                input.ClearData();
                foreach (IGH_Param source in input.Sources)
                {
                    foreach (GH_Path path in source.VolatileData.Paths)
                    {
                        foreach (IGH_Goo goo in source.VolatileData.get_Branch(path)) input.VolatileData.Append(goo, path);
                    }
                }
            }
        }

        // One solve over all of the input data; an exception becomes an error message, as in Grasshopper.
        public void ComputeData()
        {
            _messages.Clear();
            foreach (IGH_Param output in Params.Output) output.ClearData();
            try
            {
                SolveInstance(new GH_DataAccess(this));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
            }
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree<T>(int index, GH_Structure<T> tree) where T : IGH_Goo;
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;

        internal GH_DataAccess(GH_Component component) { _component = component; }

        private GH_Structure<IGH_Goo> In(int index) { return _component.Params.Input[index].VolatileData; }
        private GH_Structure<IGH_Goo> Out(int index) { return _component.Params.Output[index].VolatileData; }

        private List<IGH_Goo> Items(int index)
        {
            var items = new List<IGH_Goo>();
            foreach (GH_Path path in In(index).Paths) items.AddRange(In(index).get_Branch(path));
            return items;
        }

        // The goo itself, the value inside it, or that value converted (an integer read as a number, ...).
        private static bool Cast<T>(IGH_Goo goo, out T value)
        {
            value = default(T);
            if (goo == null) return false;
            if (goo is T)
            {
                value = (T)(object)goo;
                return true;
            }
            object raw = goo.ScriptVariable();
            if (raw is T)
            {
                value = (T)raw;
                return true;
            }
            if (!(raw is IConvertible) || !typeof(IConvertible).IsAssignableFrom(typeof(T))) return false;
            try
            {
                value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first non-null item found across all branches. Grasshopper instead calls
        /// SolveInstance once per item for item access and gives each call its own item.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            foreach (IGH_Goo goo in Items(index))
            {
                T value;
                if (goo == null) continue;
                if (!Cast(goo, out value)) return false;
                destination = value;
                return true;
            }
            return false;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            List<IGH_Goo> items = Items(index);
            foreach (IGH_Goo goo in items)
            {
                T value;
                if (Cast(goo, out value)) list.Add(value);
            }
            return items.Count > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            foreach (GH_Path path in In(index).Paths)
            {
                foreach (IGH_Goo goo in In(index).get_Branch(path))
                {
                    T value;
                    Cast(goo, out value);
                    tree.Append(value, path);
                }
            }
            return true;
        }

        public bool SetData(int index, object data)
        {
            // Every call appends to branch {0}, so repeated calls add items. In Grasshopper the
            // item goes to the branch of the current iteration.
            Out(index).Append(GH_Convert.ToGoo(data), new GH_Path(0));
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            foreach (object item in data) SetData(index, item);
            return true;
        }

        public bool SetDataTree<T>(int index, GH_Structure<T> tree) where T : IGH_Goo
        {
            foreach (GH_Path path in tree.Paths)
            {
                foreach (T goo in tree.get_Branch(path)) Out(index).Append(goo, path);
            }
            return true;
        }
    }

    public class GH_Document
    {
        public string FilePath { get; internal set; }
    }

    public class GH_DocumentIO
    {
        public GH_Document Document { get; private set; }

        // False when the file cannot be read.
        public bool Open(string path)
        {
            try
            {
                // Only checks that the bytes can be read and parses nothing, so any readable file
                // opens as a document. Grasshopper deserializes the definition from the file.
                System.IO.File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
            Document = new GH_Document { FilePath = path };
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Mesh : GH_Param
    {
    }

    public class Param_Brep : GH_Param
    {
    }

    public class Param_Colour : GH_Param
    {
    }

    public class Param_Boolean : GH_Param
    {
    }
}
