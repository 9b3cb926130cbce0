/*
 * One database information property row: a key, the property id and name, an info level, and one
 * column per value type. Unset numeric and date columns read as zero or DateTime.MinValue.
 */
using System;

namespace RENLAREL.Models
{
    public class DbInfoRow
    {
        public long RowKey { get; set; }
        public string PropertyID { get; set; }
        public string PropertyName { get; set; }
        public int InfoLevel { get; set; }
        public long ValueInt { get; set; }
        public decimal ValueMoney { get; set; }
        public string ValueText { get; set; }
        public DateTime ValueDatetime { get; set; }
        public byte[] ValueBinary { get; set; }
    }
}
