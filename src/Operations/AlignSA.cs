/*
 * Runs a utility step that aligns the spectrum analyzer bound to the "SA" resource and then turns
 * its internal reference output on. UserAssemble resolves the instrument and UserRun uses it.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    [CalTestAlgorithm(120,"SA Alignmentl", OperationTypeEnum.Utility, OperationRecoverTypeEnum.RetryOnError)]
    [DesignerCategory("Code")]
    class AlignSA : SlugMeasurementModule
    {
        [Resource(ResourceKind.MeasurementInstrument, "SA")]
        ISpectrumAnalyzer mSA;

        public AlignSA(IContainer container)
            : base(container)
        {

        }

        public AlignSA()
        {

        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The analyzer is looked up by the same "SA" key that the field's Resource attribute
            // names. This lookup must run before UserRun, which dereferences mSA without a null
            // check.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }



        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            mSA.Align("ALL");
            mSA.InternalReferenceOutState = true;
            // This is reached only if both instrument calls return without throwing.
            return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
        }
    }
}
