/*
 * Newtonsoft.Json shape for an OEM root document: a history list, a manufacturer list with each
 * entry's vehicle list string, and supported hardware entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MileRa.DataModel.OemRoot
{
    #region OemRoot
    public class OemHistory
    {

        [JsonProperty("Version")]
       
        public string CVersion { get; set; }

        [JsonProperty("Date")]
       
        public string CDate { get; set; }

        [JsonProperty("Author")]
       
        public string CAuthor { get; set; }

        [JsonProperty("Comments")]
       
        public string CComments { get; set; }

    }

    public class OemList
    {

        /// <summary>
        /// The manufacturer name is read from the DisplayText key.
        /// </summary>
        [JsonProperty("DisplayText")]
       
        public string CManufacturar { get; set; }

        [JsonProperty("vehicleList")]
       
        public string CVehicleList { get; set; }

    }
    /// <summary>
    /// Has no members, so supported hardware entries deserialize as empty objects and their
    /// contents are dropped.
    /// </summary>
    public class OemSuppotHardware
    {
    }

    public class OemRoot
    {
        [JsonProperty("History")]
        
        public List<OemHistory> Oem_History { get; set; }
        [JsonProperty("OEMList")]
      
        public List<OemList> Oem_List { get; set; }
        [JsonProperty("SupportedHardware")]
       
        public List<OemSuppotHardware> Oem_sHardware { get; set; }
    }
    #endregion
}
