/*
 * Root object whose DtcDetails array deserializes into DtcList records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MileRa.DataModel.DtcModel
{
    public class DtcListRoot
    {
        [JsonProperty(PropertyName = "DtcDetails")]
        public List<DtcList> DtcListDetail { get; set; }
    }
}
