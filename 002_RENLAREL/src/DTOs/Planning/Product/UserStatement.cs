/*
 * A statement tied to a factory, product line and product, with an action type. It also carries
 * the client IP addresses, PC name, processor code, and integer deleted and resolved flags.
 */
namespace RENLAREL.DTOs.Planning.Product
{
#pragma warning disable CS1591
    public class UserStatement
    {
        public string FactoryID { get; set; } // Das Produktwerk
        public string ProductLineID { get; set; } // Die Fertigung
        public string ProductID { get; set; } // Die Anlage
        public string ActionType { get; set; } // Vorgangsunterart
        public string Statement { get; set; }  // Beanstandung

        /* UserStatementCommand */
        public string IPAddresses { get; set; }
        public string PCName { get; set; }
        public string ProcessorCode { get; set; }
        public int IsDeleted { get; set; }
        public int IsResolved { get; set; }
    }
}
