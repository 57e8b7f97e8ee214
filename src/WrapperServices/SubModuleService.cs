using System;

using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;
using System.ComponentModel;


namespace Agilent.CalTest.Modules.CRFSourceCalibration.WrapperServices
{
    /// <summary>
    /// This class is designed to provide your modules with submodules based on the MeasurementDrivers library.
    /// </summary>
    [DesignerCategory("Code")]
    class SubModuleService : Common.Services.SubModuleService
    {
        #region Constructors

        /// <summary>
        /// Constructor for SubModuleService. It takes an IEquipmentService as an argument.
        /// </summary>
        /// <param name="eqService">IEquipmentService object that provides the devices.</param>
        public SubModuleService(IEquipmentService eqService) : base(eqService) { }

        #endregion

        #region Method

        /// <summary>
        /// Method for requesting an instance of a module. In this service, you can request any module
        /// that implements one of the slug adjustment, power meter or spectrum analyzer interfaces
        /// contained in the Agilent.Etms.MeasurementDrivers.Interfaces library.
        /// </summary>
        /// <param name="requestor">The callee.</param>
        /// <param name="moduleName">The name of the module.</param>
        /// <param name="type">The type of module.</param>
        /// <param name="throwException">Does this object throw an exception if a match is not found.</param>
        /// <returns>A reference to the newly created module.</returns>
        public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            // Check to see if this instrument has already been created
            object result = base.GetSubmodule(requestor, moduleName, false);

            Exception exception = null;

            if (result == null)
            {
                // Any slug adjustment component already in the container is taken before a device
                // is looked up, so all requests for this interface share one DUT.
                if (type.IsAssignableFrom(typeof(ISlugAdjustment)))
                {
                    //It's a bit odd to do it this way, but in this context - if we find _any_ one SlugAdjustment, we should use it.
                    foreach (System.ComponentModel.IComponent comp in Container.Components)
                    {
                        if(comp is ISlugAdjustment)
                        {
                            result = comp as ISlugAdjustment;
                            break;
                        }
                    }

                    //only if we didn't find it in the container do we search for a device.
                    if (result == null)
                    {
                        try
                        {
                            // A failure to find the device is kept, as for the other types, and
                            // rethrown only when the caller asks for throwing.
                            IDirectIO io = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                            if (io != null)
                            {
                                result = new SlugAdjustmentDriver(io);
                            }
                        }
                        catch (Exception e)
                        {
                            exception = e;
                        }

                    }
                }
                else //otherwise just search for a device
                {
                    try
                    {
                        // A device found for a type other than power meter or spectrum analyzer
                        // leaves the result null.
                        IDirectIO io = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));

                        // After getting the device train, the submodule service will create and return a module
                        // based on the hardware under test
                        if (type.IsAssignableFrom(typeof(IPowerMeter)))
                        {
                            result = new PowerMeterDriver(io);
                        }
                        else if (type.IsAssignableFrom(typeof(ISpectrumAnalyzer)))
                        {
                            result = new XsaSpectrumAnalyzer(io);
                        }
                    }
                    catch (Exception e)
                    {
                        // The original exception is kept and rethrown only when the caller asks
                        // for throwing; otherwise null is returned.
                        exception = e;
                    }
                }

                // If the result is not null, then store the result in the Driver dictionary for future reference.
                if (result != null) mDriverDictionary.Add(moduleName, result);
            }

            // If the result is still null, this means that even though the instrument group was found, no match for the
            // instrument could be found. If the throw exception flag is set, and exception is thrown.
            if (result == null && throwException)
            {
                if (exception == null)
                {
                    exception = new Exception(String.Format("SubModuleService could not find a match for {0} of type {1}",
                                                                    moduleName, type.Name));
                }
                // Throwing here ends the call without caching anything.
                throw exception;
            }

            return result;
        }

        #endregion
    }
}
