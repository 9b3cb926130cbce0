using RENLAREL.DTOs.Integration.DataSource;
using RENLAREL.Models.Integration.DataSource;

namespace RENLAREL.Services.Integration.DataSources
{
    /// <summary>
    /// Runs the DATEV KR export (see <see cref="KrExportService"/>).
    /// </summary>
    public interface IKrExportService
    {
        /// <summary>
        /// The clients (Mandanten) listed in the Mandantenliste export of the data source.
        /// </summary>
        IAsyncEnumerable<DatevClientExecutionDTO> FetchClientsFromMandantenListe(DatevDataSource datevDataSource);
    }
}
