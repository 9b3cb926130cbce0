namespace RENLAREL.DTOs.Planning.Product;

public class CreateUserStatementRequest
{
    /// <summary>
    /// Client request; the PC, IP and flag fields of UserStatement are not part of it.
    /// </summary>
    public string FactoryID { get; set; } // Das Produktwerk
    public string ProductLineID { get; set; } // Die Fertigung
    public string ProductID { get; set; } // Die Anlage
    public string Statement { get; set; }  // Beanstandung
    public string ActionType { get; set; } // Vorgangsunterart
}
