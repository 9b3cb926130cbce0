/*
 * SQL Server source built without services that reports its source type as "DEFAULT".
 */
namespace RENLAREL.Models.Integration.DataSources
{
    public class RENLARELDefaultDataSource : MSSQLDataSource
    {
        public override string SourceType { get; } = "DEFAULT";

        public RENLARELDefaultDataSource() : base()
        {
        }
    }
}
