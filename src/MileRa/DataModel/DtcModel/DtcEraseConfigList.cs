/*
 * Maps one entry of the JSON erase-configuration array onto string properties, with JsonProperty
 * tying each camel-case JSON key to its C# name.
 */
using Newtonsoft.Json;

namespace MileRa.DataModel.DtcModel
{
    public class DtcEraseConfigList
    {
        [JsonProperty(PropertyName = "cSno")]
        public string CSno { get; set; }
        [JsonProperty(PropertyName = "cServiceList")]
        public string CServiceList { get; set; }
        [JsonProperty(PropertyName = "cRoutine")]
        public string CRoutine { get; set; }
        [JsonProperty(PropertyName = "cRoutineParam")]
        public string CRoutineParam { get; set; }
    }
}
