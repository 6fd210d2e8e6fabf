/*
 * Exposes a volatile Excel function that returns an asset's cached matrix. The RTD call ties the
 * cell to the named topic, so server pushes recalculate it, while the data itself comes from the
 * server's static cache.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using MarketProject.Excel.Models;

namespace MarketProject.Excel
{
    public static class RtdAssets
    {
        #region RTD 

        [ExcelFunction(Description = "Provides assets matrix", IsVolatile = true)]
        public static object[,] Assets([ExcelArgument(Name = "name", Description = "Assets Name")] string name)
        {
            try
            {
                XlCall.RTD(RtdServer.ServerProgId, null, name);

                var result = RtdServer.results.FirstOrDefault(x => x.Name == name);

                // if there is no data or the display is disabled, there is no display.
                if ((result is null || result.Matrix is null) || result.IsDisplay == false)
                    return new object[0, 0];

                // Column 0 is overwritten in the cached matrix itself: "#" in the header row, then
                // row indexes, so 3 rows give #, 1, 2.
                var rows = result.Matrix.GetLength(0);

                // Add column # header
                for (int i = 0; i < rows; i++)
                    result.Matrix[i, 0] = i == 0 ? "#" : i.ToString();

                return result.Matrix;
            }
            catch (Exception)
            {
                return new object[0, 0];
            }
        }

        #endregion
    }
}
