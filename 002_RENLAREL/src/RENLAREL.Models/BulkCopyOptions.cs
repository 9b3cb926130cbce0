/*
 * Tuning values for a bulk copy.
 */
namespace RENLAREL.Models
{
    public class BulkCopyOptions
    {
        /// <summary>
        /// Defaults to 250000; Timeout stays 0 unless it is set.
        /// </summary>
        public int BatchSize { get; set; } = 250000;
        public int Timeout { get; set; }
    }
}
