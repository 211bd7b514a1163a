using System.Security.Cryptography;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;
using IExcel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    // Deals with pivot tables, copied charts, and blanking out deleted cells
    internal static partial class CalculationHelper
    {
        #region High-level calculation helper functions
        /// <summary>
        /// Selects what a cell operation does: clear the cell only, calculate it, or apply a
        /// change.
        /// </summary>
        public enum CellOpMode { ClearOnly, Calculate, Change }
        #endregion
    }
}
