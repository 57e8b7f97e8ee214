// Stands in for the test executive host: module and operation base types, their services, and the runner.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Common.BaseTypes
{
    public interface IEquipmentService
    {
        object GetDevice(string name, Type type);
    }

    /// <summary>
    /// Lets an operation wait while the host is paused; this host never pauses.
    /// </summary>
    public class PauseService
    {
        public void Check(object module)
        {
        }
    }

    /// <summary>
    /// Base of every operation: the host calls assemble, setup, run and cleanup in turn.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class TmrMeasurementModule : Component
    {
        static readonly PauseService mPauseService = new PauseService();

        protected TmrMeasurementModule(IContainer container)
        {
            container.Add(this);
        }

        protected TmrMeasurementModule()
        {
        }

        public PrimaryOutcome Status { get; set; }

        public string OperationName
        {
            get
            {
                CalTestAlgorithmAttribute attribute = (CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(GetType(), typeof(CalTestAlgorithmAttribute));
                return attribute == null ? GetType().Name : attribute.Name;
            }
        }

        public SubModuleService SubmoduleService
        {
            get { return (SubModuleService)GetService(typeof(SubModuleService)); }
        }

        public PauseService PauseService
        {
            get { return mPauseService; }
        }

        /// <summary>
        /// Progress is for the host's display; this host shows none.
        /// </summary>
        public void SetProgressBarTotalSteps(int steps)
        {
        }

        public void IncrementProgress()
        {
        }

        protected virtual void UserAssemble() { }
        protected virtual void UserSetup() { }
        protected virtual void UserCleanup() { }
        public abstract PrimaryOutcome UserRun(object[] vars);

        protected abstract void WriteCalArray(string calArrayName, List<double> array);
        protected abstract List<double> GetCalArray(string calArrayName);
        protected abstract void SetCalArraySize(string calArrayName, int size);
        protected abstract int GetCalArraySize(string calArrayName);
        protected abstract void PersistCalArrays();
        protected abstract void ApplyCalArrays();

        /// <summary>
        /// Runs the operation as the host does and hands back what UserRun returns; Status stays as the
        /// operation set it. After an exception the run is Aborted, cleanup still runs, and the
        /// exception is passed on.
        /// </summary>
        internal PrimaryOutcome Execute(object[] vars)
        {
            PrimaryOutcome outcome;
            Status = PrimaryOutcome.Pass;
            try
            {
                UserAssemble();
                UserSetup();
                outcome = UserRun(vars);
            }
            catch
            {
                Status = PrimaryOutcome.Aborted;
                throw;
            }
            finally
            {
                UserCleanup();
            }
            return outcome;
        }
    }

    /// <summary>
    /// Base of a plug-in module; the operations it holds reach its submodule service through its container.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class TmrCalTestModule : Component
    {
        readonly ModuleContainer mContainer;

        protected TmrCalTestModule()
        {
            mContainer = new ModuleContainer(this);
        }

        /// <summary>
        /// The container that the module's operations are made with.
        /// </summary>
        public IContainer OperationContainer { get { return mContainer; } }

        public abstract string GetOperationGroupName(int operationID);

        protected abstract SubModuleService SubModuleService { get; }

        public new virtual void Dispose()
        {
            base.Dispose();
        }

        class ModuleContainer : Container
        {
            readonly TmrCalTestModule mModule;

            public ModuleContainer(TmrCalTestModule module)
            {
                mModule = module;
            }

            protected override object GetService(Type service)
            {
                if (service == typeof(SubModuleService))
                    return mModule.SubModuleService;
                return base.GetService(service);
            }
        }
    }
}

namespace Agilent.CalTest.Common.Services
{
    using Agilent.CalTest.Common.BaseTypes;

    /// <summary>
    /// Builds and keeps the drivers that the operations ask for by name.
    /// </summary>
    [DesignerCategory("Code")]
    public class SubModuleService : Component
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();

        public SubModuleService(IEquipmentService eqService)
        {
            mEquipmentService = eqService;
            new Container().Add(this);
        }

        public object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            object result;
            if (mDriverDictionary.TryGetValue(moduleName, out result))
                return result;
            if (throwException)
                throw new Exception("SubModuleService holds no " + moduleName);
            return null;
        }

        public object GetSubmodule(object requestor, string moduleName, Type type)
        {
            return GetSubmodule(requestor, moduleName, type, true);
        }

        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            return GetSubmodule(requestor, moduleName, throwException);
        }
    }
}

namespace TestHost
{
    using Agilent.CalTest.Common.BaseTypes;
    using Agilent.Etms.Drivers.Interfaces;
    using Simulation;

    /// <summary>
    /// Hands out the I/O sessions of the bench's three devices.
    /// </summary>
    public class EquipmentService : IEquipmentService
    {
        readonly Bench mBench;

        public EquipmentService(Bench bench)
        {
            mBench = bench;
        }

        public object GetDevice(string name, Type type)
        {
            if (name != "DUT" && name != "SA" && name != "PM")
                throw new ArgumentException("No equipment named " + name);
            return new BenchSession(mBench, name);
        }
    }

    /// <summary>
    /// The host's part: builds the bench and the equipment service, sites the module, and runs its
    /// operations by CalTestAlgorithm ID.
    /// </summary>
    public class Executive : IDisposable
    {
        readonly HostContainer mHostContainer;

        public Executive(TmrCalTestModule module, string unitDataFolder)
        {
            Bench = new Bench(unitDataFolder);
            Module = module;
            mHostContainer = new HostContainer(new EquipmentService(Bench));
            mHostContainer.Add(module);
            Operations = module.GetType().Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(TmrMeasurementModule)) && !t.IsAbstract
                    && Attribute.IsDefined(t, typeof(CalTestAlgorithmAttribute)))
                .ToDictionary(t => ((CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(t, typeof(CalTestAlgorithmAttribute))).ID);
        }

        public Bench Bench { get; private set; }
        public TmrCalTestModule Module { get; private set; }
        public Dictionary<int, Type> Operations { get; private set; }

        /// <summary>
        /// Makes the operation with this ID in the module's container.
        /// </summary>
        public TmrMeasurementModule CreateOperation(int id)
        {
            Type type;
            if (!Operations.TryGetValue(id, out type))
                throw new ArgumentException("No operation with ID " + id);
            return (TmrMeasurementModule)Activator.CreateInstance(type, Module.OperationContainer);
        }

        /// <summary>
        /// Runs one operation to its outcome; an exception it throws is passed on after cleanup.
        /// </summary>
        public PrimaryOutcome Run(int id, object[] vars)
        {
            using (TmrMeasurementModule operation = CreateOperation(id))
                return operation.Execute(vars);
        }

        public void Dispose()
        {
            Module.Dispose();
            mHostContainer.Dispose();
        }

        class HostContainer : Container
        {
            readonly IEquipmentService mEquipmentService;

            public HostContainer(IEquipmentService equipmentService)
            {
                mEquipmentService = equipmentService;
            }

            protected override object GetService(Type service)
            {
                if (service == typeof(IEquipmentService))
                    return mEquipmentService;
                return base.GetService(service);
            }
        }
    }
}
