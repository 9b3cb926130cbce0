namespace RENLAREL.Models.Planning;

/// <summary>
/// Applies a template product to a product.
/// </summary>
public class Template
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public string TemplateFactoryID { get; set; }
    public string TemplateProductLineID { get; set; }
    public string TemplateProductID { get; set; }
    public bool? CompareByNameInsteadOfIDFlag { get; set; }
}
