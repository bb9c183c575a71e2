/*
 * Newtonsoft.Json models for an OEM list result (history, OEM entries and supported hardware) and
 * for menus and content/value pairs. The JsonProperty names, not the property names, must match
 * the incoming keys.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MileRa.ModelClass
{
    [JsonObject("GetOemListResult")]
    public class OemRootClass
    {
        [JsonProperty("History")]
        public List<OemHistory> Oem_History { get; set; }

        [JsonProperty("OEMList")]
        public List<OemList> Oem_List { get; set; }

        [JsonProperty("SupportedHardware")]
        public List<OemSupprtHardware> Oem_sHardware { get; set; }
    }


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
        [JsonProperty("DisplayText")]
        public string CManufacturar { get; set; }

        /// <summary>
        /// The "vehicleList" value is held as a plain string, so it must arrive as a JSON string.
        /// </summary>
        [JsonProperty("vehicleList")]
        public string CVehicleList { get; set; }
    }

    /// <summary>
    /// Has no members, so supported-hardware entries deserialize without keeping any data.
    /// </summary>
    public class OemSupprtHardware
    {

    }


    public class DyParamter
    {
        [JsonProperty("cContent")]
        public string CContent { get; set; }

        [JsonProperty("cValue")]
        public String CValue { get; set; }
    }

    public class MenuItems
    {
        [JsonProperty("cMenuName")]
        public string CmenuName { get; set; }

        [JsonProperty("cId")]
        public String CmenuID { get; set; }


    }

    public class MenuRoot
    {
        [JsonProperty("Menu")]
        public List<MenuItems> MenuDetail { get; set; }
    }

}
