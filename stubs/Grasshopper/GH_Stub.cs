// Stand-in for Grasshopper, Rhino's visual-programming host, which cannot be had on these machines.
// It holds only what the plug-in calls, plus the few members a host needs to drive a component: put
// it on a document, set its inputs, solve it, run its scheduled solutions and read its outputs.
// No canvas and no UI.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Grasshopper
{
    /// <summary>The host's global state; the plug-in only imports this namespace.</summary>
    public static class Instances
    {
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_Exposure { quinary = 32 }

    public enum GH_RuntimeMessageLevel { Warning }

    public enum GH_DocumentContext { Close }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public abstract class GH_AssemblyInfo
    {
        public abstract string Name { get; }
        public abstract Bitmap Icon { get; }
        public abstract string Description { get; }
        public abstract Guid Id { get; }
        public abstract string AuthorName { get; }
        public abstract string AuthorContact { get; }
        public abstract string AssemblyVersion { get; }
    }

    /// <summary>
    /// An input or output of a component. An input's Value is the registered default until the host
    /// sets another; an output's Value is what the last solution set.
    /// </summary>
    public class GH_Param
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public object Value { get; set; }
    }

    public abstract class GH_ParamManager
    {
        public List<GH_Param> Params { get; } = new List<GH_Param>();

        protected int Add(string name, string nickname, string description, GH_ParamAccess access, object value)
        {
            Params.Add(new GH_Param { Name = name, NickName = nickname, Description = description, Access = access, Value = value });
            return Params.Count - 1;
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
            => Add(name, nickname, description, access, @default);

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            => Add(name, nickname, description, access, @default);
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(name, nickname, description, access, null);

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(name, nickname, description, access, null);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int paramIndex, object data);
        bool SetDataTree(int paramIndex, object tree);
    }

    public abstract class GH_Component : IGH_DataAccess
    {
        private bool _expired = true;
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
            var inputs = new GH_InputParamManager();
            var outputs = new GH_OutputParamManager();
            RegisterInputParams(inputs);
            RegisterOutputParams(outputs);
            Inputs = inputs.Params;
            Outputs = outputs.Params;
        }

        public string Name { get; }
        public string NickName { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public List<GH_Param> Inputs { get; }
        public List<GH_Param> Outputs { get; }
        public Bitmap Icon_24x24 => Icon;
        internal GH_Document Document { get; set; }

        public abstract GH_Exposure Exposure { get; }
        protected abstract Bitmap Icon { get; }
        public abstract Guid ComponentGuid { get; }
        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        protected virtual void AfterSolveInstance()
        {
        }

        public GH_Document OnPingDocument() => Document;

        public virtual void RemovedFromDocument(GH_Document document)
        {
        }

        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
        }

        /// <summary>Kept until the component's next solution starts.</summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
            => _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.FindAll(message => message.Key == level).ConvertAll(message => message.Value);

        /// <summary>
        /// Marks the component for the next solution; with recompute, that solution runs now, which
        /// the document refuses while it is solving.
        /// </summary>
        public void ExpireSolution(bool recompute)
        {
            _expired = true;
            if (recompute)
                Document?.NewSolution();
        }

        internal bool SolveIfExpired()
        {
            if (!_expired)
                return false;
            _expired = false;
            _messages.Clear();
            SolveInstance(this);
            AfterSolveInstance();
            return true;
        }

        bool IGH_DataAccess.GetData<T>(int index, ref T destination)
        {
            if (!(Inputs[index].Value is T value))
                return false;
            destination = value;
            return true;
        }

        bool IGH_DataAccess.SetData(int paramIndex, object data)
        {
            Outputs[paramIndex].Value = data;
            return true;
        }

        bool IGH_DataAccess.SetDataTree(int paramIndex, object tree) => ((IGH_DataAccess)this).SetData(paramIndex, tree);
    }

    public class GH_Document
    {
        private readonly List<GH_Component> _objects = new List<GH_Component>();
        private readonly List<GH_ScheduleDelegate> _callbacks = new List<GH_ScheduleDelegate>();
        private DateTime _due = DateTime.MaxValue;
        private bool _solving;

        /// <summary>Raised after each solution that solved at least one component.</summary>
        public event EventHandler SolutionEnd;

        public void AddObject(GH_Component obj)
        {
            _objects.Add(obj);
            obj.Document = this;
        }

        /// <summary>Host side: the user deletes the component.</summary>
        public void RemoveObject(GH_Component obj)
        {
            _objects.Remove(obj);
            obj.Document = null;
            obj.RemovedFromDocument(this);
        }

        /// <summary>Host side: the user closes the document.</summary>
        public void Close()
        {
            foreach (var obj in _objects.ToArray())
                obj.DocumentContextChanged(this, GH_DocumentContext.Close);
        }

        /// <summary>Solves every expired component: SolveInstance, then AfterSolveInstance.</summary>
        public void NewSolution() => Solve(new GH_ScheduleDelegate[0]);

        /// <summary>Runs the callbacks, then solves; no new solution may start until this one ends.</summary>
        private void Solve(GH_ScheduleDelegate[] callbacks)
        {
            if (_solving)
                throw new InvalidOperationException("A new solution was asked for while one is running.");
            bool solved = false;
            _solving = true;
            try
            {
                foreach (var callback in callbacks)
                    callback(this);
                foreach (var obj in _objects.ToArray())
                    solved |= obj.SolveIfExpired();
            }
            finally
            {
                _solving = false;
            }
            if (solved)
                SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks for a solution in delay ms, the callback running just before it. Callbacks add up;
        /// the earliest time asked for wins.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            var due = DateTime.UtcNow.AddMilliseconds(delay);
            if (due < _due)
                _due = due;
            _callbacks.Add(callback);
        }

        /// <summary>
        /// Host side: for the next ms milliseconds, runs each scheduled solution when it falls due, on
        /// the calling thread as on the canvas: its callbacks, as the solution starts, then the solution.
        /// </summary>
        public void RunScheduled(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (_due <= end)
            {
                var wait = _due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                var callbacks = _callbacks.ToArray();
                _callbacks.Clear();
                _due = DateTime.MaxValue;
                Solve(callbacks);
            }
            var rest = end - DateTime.UtcNow;
            if (rest > TimeSpan.Zero)
                Thread.Sleep(rest);
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        private readonly int[] _indices;

        public GH_Path(params int[] indices)
        {
            _indices = indices;
        }

        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public class GH_Structure<T>
    {
        /// <summary>The branches by path, written as "{0}".</summary>
        public Dictionary<string, List<T>> Branches { get; } = new Dictionary<string, List<T>>();

        public void Append(T data, GH_Path path)
        {
            if (!Branches.TryGetValue(path.ToString(), out var branch))
                Branches[path.ToString()] = branch = new List<T>();
            branch.Add(data);
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public class GH_Integer
    {
        public GH_Integer(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }
}
