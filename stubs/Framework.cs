// Stands in for the test executive's framework types: outcomes, attributes, enums and namespace anchors.
using System;

namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome { Pass, Fail, Aborted, Canceled, Success }
}

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind { InstrumentChannel, MeasurementInstrument, Power_Multimeter, SA, SubModule, Submodule }

    /// <summary>
    /// Names the equipment resource a field is resolved from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public ResourceKind Kind { get; private set; }
        public string Name { get; private set; }
    }
}

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum { None, Cal, Calibration, Utility }

    public enum OperationRecoverTypeEnum { None, Check, ErrorOut, Reset, RetryOnError }

    /// <summary>
    /// Marks an operation class with the ID and name the host runs it by.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int id, string name)
            : this(id, name, OperationTypeEnum.None, OperationRecoverTypeEnum.None)
        {
        }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum type)
            : this(id, name, type, OperationRecoverTypeEnum.None)
        {
        }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum type, OperationRecoverTypeEnum recover)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
    }
}

// Namespaces that src/ imports but takes no type from.
namespace Agilent.TMFramework.Instruments { public sealed class NamespaceAnchor { } }
namespace Agilent.TMFramework.InstrumentIO { public sealed class NamespaceAnchor { } }
namespace Agilent.TMFramework.TestModules { public sealed class NamespaceAnchor { } }
namespace Agilent.TMFramework.MeasurementHardware.Channels { public sealed class NamespaceAnchor { } }
namespace Agilent.TMDeveloper.ComponentModel.Common.BaseClasses { public sealed class NamespaceAnchor { } }
namespace Agilent.Etms.MeasurementDrivers.Standalone { public sealed class NamespaceAnchor { } }
namespace Agilent.Etms.MeasurementDrivers.SS.Interfaces { public sealed class NamespaceAnchor { } }
namespace Agilent.Etms.MeasurementDrivers.SS.Standalone { public sealed class NamespaceAnchor { } }
namespace Agilent.CalTest.Common.Utilities { public sealed class NamespaceAnchor { } }
namespace Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.SlugDrivers { public sealed class NamespaceAnchor { } }
namespace Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.MXGDrivers { public sealed class NamespaceAnchor { } }
namespace Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.Core { public sealed class NamespaceAnchor { } }
namespace Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.Slug.CalInfoDataTypes { public sealed class NamespaceAnchor { } }
