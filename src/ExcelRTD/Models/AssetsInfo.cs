/*
 * Cached state of one named asset feed: its matrix, click JSON and display flag.
 */
namespace MarketProject.Excel.Models
{
    public class AssetsInfoModel
    {
        public string Name { get; set; }
        public string OnClickJson { get; set; }
        public object[,] Matrix { get; set; }
        public bool IsDisplay { get; set; }
    }
}
