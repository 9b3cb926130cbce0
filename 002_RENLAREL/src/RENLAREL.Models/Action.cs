/*
 * Extends BaseAction with a validation state and typed layout options, and also exposes those
 * options as a JSON string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RENLAREL.Validators;

namespace RENLAREL.Models
{
    public class Action : BaseAction
    {
        [JsonIgnore]
        public string ListLayout
        {
            get => LayoutOptions != null ? JsonConvert.SerializeObject(LayoutOptions) : string.Empty;
            // Null becomes an empty string before deserializing. Read through a BaseAction
            // reference, the base class's own stored ListLayout is used instead, because this
            // property hides it rather than overriding it.
            set => LayoutOptions = JsonConvert.DeserializeObject<IEnumerable<LayoutOption>>(value ?? string.Empty);
        }

        public ValidationState ValidationState { get; set; }

        public IEnumerable<LayoutOption> LayoutOptions { get; set; }
    }
}
