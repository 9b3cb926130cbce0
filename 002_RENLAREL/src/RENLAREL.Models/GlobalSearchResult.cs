/*
 * One hit from a global search: factory, product line, product and value series ids, result group
 * and type, data factory path, and the result text.
 */
namespace RENLAREL.Models
{
    public class GlobalSearchResult
    {
        public string FactoryID { get; set; }

        public string ProductLineID { get; set; }

        public string ProductID { get; set; }

        public string ValueSeriesID { get; set; }

        public string Resultgroup { get; set; }

        public string Resulttype { get; set; }

        public string DataFactoryPath { get; set; }
        public string Result { get; set; }
    }
}
