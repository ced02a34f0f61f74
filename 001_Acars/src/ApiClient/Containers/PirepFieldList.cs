using Acars.ApiClient.Containers;
using Acars.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Acars.ApiClient.Containers
{
    /// <summary>
    /// Sends custom fields as a flat name-to-value map under "fields". The Acars list is not
    /// serialized.
    /// </summary>
    public class PirepFieldList : IClientUpdate
    {
        [JsonIgnore] 
        public override List<Acars.Models.Acars> Acars { get; set; }
        
        [JsonProperty("fields")]
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        public int Count => Fields.Count;

        /// <summary>
        /// When a name is repeated, the later value overwrites the earlier one, so every name
        /// appears only once.
        /// </summary>
        public void AddFields(IEnumerable<Field> fields)
        {
            foreach (var field in fields)
                Fields[field.Name] = field.Value;
        }

        public void AddFields(IEnumerable<PirepField> fields)
        {
            foreach (var field in fields)
                Fields[field.Name] = field.Value;
        }
    }
}
