/*
 * An OData entity: an integer key plus an open set of named column values.
 */
using System.Collections.Generic;

namespace RENLAREL.OData.Models;

public class RenlarelOData
{
    public int Id { get; init; }

    public IDictionary<string, dynamic> Properties { get; init; }
        = new Dictionary<string, dynamic>();
}
