/*
 * Action used for import. Its ListLayout converts to and from LayoutOptions as Action's does, but
 * without the JsonIgnore attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RENLAREL.Models
{
    public class ImportAction : Action
    {
        public new string ListLayout
        {
            get => LayoutOptions != null ? JsonConvert.SerializeObject(LayoutOptions) : string.Empty;
            set => LayoutOptions = JsonConvert.DeserializeObject<IEnumerable<LayoutOption>>(value ?? string.Empty);
        }
    }
}
