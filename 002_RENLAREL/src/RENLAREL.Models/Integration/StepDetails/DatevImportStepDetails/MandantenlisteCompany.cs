namespace RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;

/// <summary>
/// A company (Mandant) of the DATEV Mandantenliste file.
/// </summary>
public class MandantenlisteCompany
{
    public string AdvisorNo { get; set; }
    public string ClientNo { get; set; }
    public string Year { get; set; }
    public string ClientName { get; set; }

    /// <summary>
    /// Key of the company in <see cref="DatevImportStepDetails.SelectedCompanies"/>: advisor and client number.
    /// </summary>
    public string CompanyID => $"{this.AdvisorNo}_{this.ClientNo}";
}
