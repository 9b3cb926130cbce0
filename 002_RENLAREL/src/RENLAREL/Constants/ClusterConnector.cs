/*
 * Default timeouts and bulk-copy batch sizes with their upper limits, some given in seconds and
 * others in minutes.
 */
namespace RENLAREL.Constants
{
    public static class ClusterConnector
    {
        public const int BulkCopyBatchSize = 250000;
        public const int MaxBulkCopyBatchSize = 1000000;
        /// <summary>
        /// 2 * 60 is 120 seconds, the same span as CommandTimeoutInMin.
        /// </summary>
        public static readonly int CommandTimeoutInSeconds = 2 * 60;
        public static readonly int IntegrationTimeoutInSeconds = 2 * 60 * 60; // 2 hours

        public const int IntegrationTimeoutInMin = 120;
        /// <summary>
        /// 60 * 24 * 7 works out to 10,080 minutes.
        /// </summary>
        public const int MaxIntegrationTimeoutInMin = 60 * 24 * 7; // 7 days
        public const int CommandTimeoutInMin = 2;
        public const int MaxCommandTimeoutInMin = 600;
    }
}
