/*
 * Planning constants: layout base values, product file size limits and allowed extensions, default
 * icon paths, and the lists of property names for product info, value series and global
 * attributes.
 */
namespace RENLAREL.Constants
{
    public static class Planning
    {
        /// <summary>
        /// Column and row base values, one pair for the V prefix and one for the H prefix.
        /// </summary>
        public const int VBaseCol = 7;
        public const int VBaseRow = 24;
        public const int HBaseCol = 17;
        public const int HBaseRow = 18;
        /// <summary>
        /// Both limits are in megabytes: a 10 MB default and a 1024 MB ceiling.
        /// </summary>
        public const int ProductFileSizeLimitInMB = 10;
        public const int MaxProductFileSizeLimitInMB = 1024;
        /// <summary>
        /// Three identifying property names, going from factory down to product.
        /// </summary>
        public static readonly IReadOnlyList<string> ProductInfoProperties = new List<string>
        {
            "FactoryID", 
            "ProductLineID", 
            "ProductID"
        };
        /// <summary>
        /// Twelve value series property names, read-only and in list order.
        /// </summary>
        public static readonly IReadOnlyList<string> ValueSeriesProperties = new List<string>
        {
            "ValueSeriesNo", 
            "IsNumeric", 
            "VisibilityLevel", 
            "ValueSource",
            "ValueListID", 
            "ValueFormatID",                                                     
            "Unit", 
            "Scale", 
            "Effect", 
            "EffectParameter",
            "NameShort",
            "ValueSeriesID",           
        };

        /// <summary>
        /// Twenty-five names, numbered 1 to 25 with no gaps.
        /// </summary>
        public static readonly IReadOnlyList<string> GlobalAttributeProperties = new List<string>
        {
            "GlobalAttribute1",
            "GlobalAttribute2",
            "GlobalAttribute3",
            "GlobalAttribute4",
            "GlobalAttribute5",
            "GlobalAttribute6",
            "GlobalAttribute7",
            "GlobalAttribute8",
            "GlobalAttribute9",
            "GlobalAttribute10",
            "GlobalAttribute11",
            "GlobalAttribute12",
            "GlobalAttribute13",
            "GlobalAttribute14",
            "GlobalAttribute15",
            "GlobalAttribute16",
            "GlobalAttribute17",
            "GlobalAttribute18",
            "GlobalAttribute19",
            "GlobalAttribute20",
            "GlobalAttribute21",
            "GlobalAttribute22",
            "GlobalAttribute23",
            "GlobalAttribute24",
            "GlobalAttribute25"
        };

        /// <summary>
        /// Relative asset paths, one per planning level from cluster to product.
        /// </summary>
        public const string DefaultClusterIconPath = "/assets/images/default-cluster-icon.svg";
        public const string DefaultFactoryIconPath = "/assets/images/default-factory-icon.svg";
        public const string DefaultProductLineIconPath = "/assets/images/default-productline-icon.svg";
        public const string DefaultProductIconPath = "/assets/images/default-table-icon.svg";
        /// <summary>
        /// Seventeen lowercase extensions with leading dots; unlike the read-only lists above, this
        /// is a plain array whose elements can be changed.
        /// </summary>
        public static readonly string[] ProductFileExtensions =
        {
            ".txt", ".xml", ".doc", ".docx", ".csv", ".xls", ".xlsx", ".xlsm", ".ptt", ".pptx", ".pdf",
            ".jpg", ".png", ".svg", ".gif", ".sql", ".zip"
        };
    }
}
