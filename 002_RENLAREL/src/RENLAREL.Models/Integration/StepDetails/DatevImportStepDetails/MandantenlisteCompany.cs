namespace RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;

/// <summary>
/// A company (Mandant) of the DATEV Mandantenliste file.
/// </summary>
public class MandantenlisteCompany
{
}
