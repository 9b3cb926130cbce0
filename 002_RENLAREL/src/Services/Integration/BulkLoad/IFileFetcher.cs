/*
 * Declares a fetcher that turns a JSON execution-parameter string into a list of file paths.
 */
namespace RENLAREL.Services.Integration.BulkLoad
{
    public interface IFileFetcher
    {
        List<string> GetFilePathList(string jsonExecutionParameter);
    }
}
