using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceCalibration.Properties;


namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
    /// <summary>
    /// The Module class allows for the customization of Manifest elements such as Errors,
    /// User Inputs, and Operation Names.  The base class already provides this for Operations and CalTestModule elements.
    /// </summary>
    [DesignerCategory("Code")]
    public class CRFSourceCalibrationModule : TmrCalTestModule
    {

        //equipment servie to build instruments
        Common.Services.SubModuleService mSubModuleService;

        /// <summary>
        /// Standard constructor
        /// </summary>
        public CRFSourceCalibrationModule() : base()
        {
        }

        /// <summary>
        /// Provide the operation group name
        /// </summary>
        /// <param name="operationID">the operation ID</param>
        /// <returns>The operation group name</returns>
        public override string GetOperationGroupName(int operationID)
        {
            // Every operation ID maps to the same group name.
            return "CRFSource Alignments";
        }

        /// <summary>
        /// Obtain the submodule service that builds the instrument drivers.
        /// </summary>
        protected override Common.Services.SubModuleService SubModuleService
        {
            get
            {
                //load request device services

                if (mSubModuleService == null)
                {
                    // The service is built once, on first use, and reused so that drivers cached
                    // in it are shared. Dispose releases it only if it was created.
                    mSubModuleService = new CRFSourceCalibration.WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));

                }
                return mSubModuleService;
            }
        }
        /// <summary>
        /// Class dispose method
        /// </summary>
        public override void Dispose()
        {
            //dispose base
            base.Dispose();
            //dispose submodule services instances
            if (mSubModuleService != null) mSubModuleService.Dispose();
        }
    }
}
