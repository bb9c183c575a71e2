/*
 * Newtonsoft.Json shape for a read-info document: a ReadInfo array of vehicle name, image,
 * registration, VIN, programming date and software id strings.
 */
using DorvoRia;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MileRa.DataModel.ReadInfoModel
{
    public class Info
    {
        [JsonProperty("cVechicleName")]
     
        public string CVechicleName { get; set; }

        [JsonProperty("cImage")]
       
        public string CImage { get; set; }

        /// <summary>
        /// The JSON key keeps the spelling 'cRegistraionNo' even though the property is spelled
        /// correctly, so incoming data must use the key as written.
        /// </summary>
        [JsonProperty("cRegistraionNo")]
       
        public string CRegistrationNo { get; set; }

        [JsonProperty("cVinData")]
     
        public string CVinData { get; set; }

        [JsonProperty("cProgrammingDate")]
       
        public string CProgrammingDate { get; set; }

        [JsonProperty("cSoftwareID")]
        
        public string CSoftwareID { get; set; }
    }

    public class ReadInfoRoot
    {
        [JsonProperty("ReadInfo")]
        
        public List<Info> InfoList { get; set; }
    }
}
