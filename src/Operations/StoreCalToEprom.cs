using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.ComponentModel;
using System.Threading;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    /// <summary>
    /// Implement TestStep
    /// </summary>
    [CalTestAlgorithm(130, "Store Cals To EPROM", OperationTypeEnum.Cal, OperationRecoverTypeEnum.Check)]
    class StoreCalToEprom : SlugMeasurementModule
    {
        public StoreCalToEprom(IContainer container) : base(container) { }
        public StoreCalToEprom() : base() { }

        /// <summary>
        /// The setup method is an overridable method executed before the run
        /// method, only if required
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // The error queue is cleared before the store, so errors left over from earlier steps
            // are not read as part of this one.
            mDut.ClearErrorQueue();
        }

        /// <summary>
        /// The run method is executed if required, after the optional setup method.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // The fixed 40 second sleep comes before the completion query and gives the EEPROM
            // write time to run before the unit is polled.
            mDut.StoreCalToEeprom();
            Thread.Sleep(40000);
            mDut.OperationComplete();  // ensures complete before moving on
            return PrimaryOutcome.Pass;
        }

        /// <summary>
        /// The Cleanup method is executed after the run method, only if required.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
