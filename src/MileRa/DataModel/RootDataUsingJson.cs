/*
 * Newtonsoft.Json binding for a document whose DynamicParameterList array holds items with
 * content, value and parent and child category strings.
 */
using System.Collections.Generic;
using DorvoRia;
using Newtonsoft.Json;

namespace MileRa.DataModel
{
    public class DataModelRoot
    {
        /// <summary>
        /// The attribute fixes the JSON key, so renaming DataList leaves the format unchanged.
        /// </summary>
        [JsonProperty("DynamicParameterList")]
       
        public List<DynamicParameterItem> DataList { get; set; }

    }

    public class DynamicParameterItem
    {
        [JsonProperty("cContent")]
       
        public string CContent { get; set; }

        [JsonProperty("cValue")]
       
        public string CValue { get; set; }

        [JsonProperty("cParentCategory")]
      
        public string CParentCategory { get; set; }


        [JsonProperty("cChildCategory")]
      
        public string CChildCategory { get; set; }

    }
}
