namespace RENLAREL.Models.Planning;

/// <summary>
/// Applies a template product to all products of a product line that use the named template.
/// </summary>
public class TemplateAll
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string SearchTemplateName { get; set; }
    public string TemplateFactoryID { get; set; }
    public string TemplateProductLineID { get; set; }
    public string TemplateProductID { get; set; }
    public bool? CompareByNameInsteadOfIDFlag { get; set; }
}
