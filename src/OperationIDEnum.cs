/*
 * Declares an internal enum whose single member, Linearity, carries the explicit value 102.
 */
namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
   using Agilent.CalTest.ModuleCommon;

   #region Public Enumeration Classes
   internal enum OperationIDEnum
   {
      Linearity = 102
   }
   #endregion Public Enumeration Classes

}
