using System;
using System.Linq;
using System.Threading;

namespace MarketProject.Excel.Sheet
{
    /// <summary>
    /// Plays Excel's part for the add-in: a sheet with one =Login cell and one =Assets cell a name.
    /// Usage: Sheet URL EMAIL PASSWORD NAME...
    /// </summary>
    public static class Program
    {
        #region Main

        public static void Main(string[] args)
        {
            // Fewer than three arguments throw here, before any asset is asked for.
            Console.WriteLine(RtdLogin.Login(args[0], args[1], args[2]));

            // Excel recalculates the RTD cells once their data arrives
            Thread.Sleep(2000);

            foreach (var name in args.Skip(3))
            {
                var matrix = RtdAssets.Assets(name);
                Console.WriteLine(name);
                // A matrix with no rows or no columns has length 0, and the loop below would print
                // nothing for it.
                if (matrix.Length == 0)
                    Console.WriteLine("(empty)");

                for (int row = 0; row < matrix.GetLength(0); row++)
                    Console.WriteLine(string.Join("\t", Enumerable.Range(0, matrix.GetLength(1)).Select(column => matrix[row, column])));
            }
        }

        #endregion
    }
}
