namespace RENLAREL.Models.Planning;

/// <summary>
/// A product (data table) of a product line (sx_pf_GET_Product).
/// </summary>
public class Product
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    /// <summary>
    /// Time axis of the product, e.g. "M" (months), "Y"/"J" (years), "N" (none), with "H" for a horizontal layout.
    /// </summary>
    public string TimeType { get; set; }
    public string NameShort { get; set; }
    public string NameLong { get; set; }
    public string CommentUser { get; set; }
    public string CommentDev { get; set; }
    public string ResponsiblePerson { get; set; }
    public string ImageName { get; set; }
    public string Status { get; set; }
    public string Template { get; set; }
    public string TemplateVersion { get; set; }
    public string GlobalAttribute1 { get; set; }
    public string GlobalAttribute2 { get; set; }
    public string GlobalAttribute3 { get; set; }
    public string GlobalAttribute4 { get; set; }
    public string GlobalAttribute5 { get; set; }
    public string GlobalAttribute6 { get; set; }
    public string GlobalAttribute7 { get; set; }
    public string GlobalAttribute8 { get; set; }
    public string GlobalAttribute9 { get; set; }
    public string GlobalAttribute10 { get; set; }
    public string GlobalAttribute11 { get; set; }
    public string GlobalAttribute12 { get; set; }
    public string GlobalAttribute13 { get; set; }
    public string GlobalAttribute14 { get; set; }
    public string GlobalAttribute15 { get; set; }
    public string GlobalAttribute16 { get; set; }
    public string GlobalAttribute17 { get; set; }
    public string GlobalAttribute18 { get; set; }
    public string GlobalAttribute19 { get; set; }
    public string GlobalAttribute20 { get; set; }
    public string GlobalAttribute21 { get; set; }
    public string GlobalAttribute22 { get; set; }
    public string GlobalAttribute23 { get; set; }
    public string GlobalAttribute24 { get; set; }
    public string GlobalAttribute25 { get; set; }

    /// <summary>
    /// The user's right on the product: "Read" or "Write".
    /// </summary>
    public string Right { get; set; }
    public int ReadCommentMandatory { get; set; }
    public int WriteCommentMandatory { get; set; }
}
