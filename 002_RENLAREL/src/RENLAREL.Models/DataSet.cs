/*
 * Read-only set of rows, each a dictionary from string key to value; it wraps the given list
 * without copying it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RENLAREL.Models
{
    public class DataSet : ReadOnlyCollection<IDictionary<string, object>>
    {
        public DataSet(IList<IDictionary<string, object>> list) : base(list)
        {
        }
    }
}
