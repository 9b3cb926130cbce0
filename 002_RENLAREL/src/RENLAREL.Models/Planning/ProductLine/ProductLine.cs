namespace RENLAREL.Models.Planning.ProductLine;

/// <summary>
/// A product line of a factory (sx_pf_GET_ProductLine).
/// </summary>
public class ProductLine
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string NameShort { get; set; }
    public string NameLong { get; set; }
    public string CommentUser { get; set; }
    public string CommentDev { get; set; }
    public string ResponsiblePerson { get; set; }
    public string ImageName { get; set; }
    public string DefaultTemplate { get; set; }
    public string LayoutJSON { get; set; }

    /// <summary>
    /// The user's right on the product line: "Read" or "Write".
    /// </summary>
    public string Right { get; set; }
    public string GlobalAttributeSource1 { get; set; }
    public string GlobalAttributeSource2 { get; set; }
    public string GlobalAttributeSource3 { get; set; }
    public string GlobalAttributeSource4 { get; set; }
    public string GlobalAttributeSource5 { get; set; }
    public string GlobalAttributeSource6 { get; set; }
    public string GlobalAttributeSource7 { get; set; }
    public string GlobalAttributeSource8 { get; set; }
    public string GlobalAttributeSource9 { get; set; }
    public string GlobalAttributeSource10 { get; set; }
    public string GlobalAttributeSource11 { get; set; }
    public string GlobalAttributeSource12 { get; set; }
    public string GlobalAttributeSource13 { get; set; }
    public string GlobalAttributeSource14 { get; set; }
    public string GlobalAttributeSource15 { get; set; }
    public string GlobalAttributeSource16 { get; set; }
    public string GlobalAttributeSource17 { get; set; }
    public string GlobalAttributeSource18 { get; set; }
    public string GlobalAttributeSource19 { get; set; }
    public string GlobalAttributeSource20 { get; set; }
    public string GlobalAttributeSource21 { get; set; }
    public string GlobalAttributeSource22 { get; set; }
    public string GlobalAttributeSource23 { get; set; }
    public string GlobalAttributeSource24 { get; set; }
    public string GlobalAttributeSource25 { get; set; }
    public string GlobalAttributeAlias1 { get; set; }
    public string GlobalAttributeAlias2 { get; set; }
    public string GlobalAttributeAlias3 { get; set; }
    public string GlobalAttributeAlias4 { get; set; }
    public string GlobalAttributeAlias5 { get; set; }
    public string GlobalAttributeAlias6 { get; set; }
    public string GlobalAttributeAlias7 { get; set; }
    public string GlobalAttributeAlias8 { get; set; }
    public string GlobalAttributeAlias9 { get; set; }
    public string GlobalAttributeAlias10 { get; set; }
    public string GlobalAttributeAlias11 { get; set; }
    public string GlobalAttributeAlias12 { get; set; }
    public string GlobalAttributeAlias13 { get; set; }
    public string GlobalAttributeAlias14 { get; set; }
    public string GlobalAttributeAlias15 { get; set; }
    public string GlobalAttributeAlias16 { get; set; }
    public string GlobalAttributeAlias17 { get; set; }
    public string GlobalAttributeAlias18 { get; set; }
    public string GlobalAttributeAlias19 { get; set; }
    public string GlobalAttributeAlias20 { get; set; }
    public string GlobalAttributeAlias21 { get; set; }
    public string GlobalAttributeAlias22 { get; set; }
    public string GlobalAttributeAlias23 { get; set; }
    public string GlobalAttributeAlias24 { get; set; }
    public string GlobalAttributeAlias25 { get; set; }
}
