/*
 * Root object pairing the erase and read configuration arrays; a key missing from the JSON leaves
 * its list null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;


namespace MileRa.DataModel.DtcModel
{
    public class DtcRoot
    {
        [JsonProperty(PropertyName = "DtcEraseConfigDetails")]
        public List<DtcEraseConfigList> EraseConfigList { get; set; }
        [JsonProperty(PropertyName = "DtcReadConfigDetails")]
        public List<DtcReadConfigList> ReadConfigList { get; set; }
    }
}
