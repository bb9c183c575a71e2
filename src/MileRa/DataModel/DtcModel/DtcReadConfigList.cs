/*
 * Maps one entry of the JSON read-configuration array; its fields and JSON keys match
 * DtcEraseConfigList, so both lists share one shape while staying separate types.
 */
using Newtonsoft.Json;

namespace MileRa.DataModel.DtcModel
{
    public class DtcReadConfigList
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
