/*
 * Holds one trouble-code record read from JSON: a serial, the code, a short text and a longer
 * description, all kept as strings exactly as read.
 */
using Newtonsoft.Json;

namespace MileRa.DataModel.DtcModel
{
    public class DtcList
    {
        [JsonProperty(PropertyName = "cSno")]
        public string CSno { get; set; }
        [JsonProperty(PropertyName = "cCode")]
        public string CCode { get; set; }
        [JsonProperty(PropertyName = "cText")]
        public string CText { get; set; }
        [JsonProperty(PropertyName = "cDescription")]
        public string CDescription { get; set; }
    }
}
