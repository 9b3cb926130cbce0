/*
 * Declares a factory whose single method hands out an IDataSourceResolver.
 */
namespace RENLAREL.Services.Integration.DataSources
{
    public interface IDataSourceResolverFactory
    {
        IDataSourceResolver GetDataSourceResolver();
    }
}
