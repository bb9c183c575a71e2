/*
 * Newtonsoft.Json shapes for vehicle lists, where each entry names OEM, base, model year, model
 * name, type, variant and an ECU list string. There are two near-identical pairs whose JSON keys
 * differ in spelling and case, so each pair fits a different document layout.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MileRa.DataModel
{
    #region ECUList
    /// <summary>
    /// Internal shape, read from key 'cOemName' inside a root array named 'vehicleDetail'.
    /// </summary>
    internal class VehicleListModel
    {
        [JsonProperty("cOemName")]
        public string COemName { get; set; }

        [JsonProperty("cBase")]
        public string CBase { get; set; }

        [JsonProperty("cECUList")]
        public string CECUList { get; set; }

        [JsonProperty("cModelYear")]
        public string CModelYear { get; set; }

        [JsonProperty("cModelName")]
        public string CModelName { get; set; }

        [JsonProperty("cType")]
        public string CType { get; set; }

        [JsonProperty("cVariantName")]
        public string CVariantName { get; set; }
    }

    internal class VehicleListRoot
    {
        [JsonProperty("vehicleDetail")]
        public List<VehicleListModel> VehicleDetail { get; set; }
    }
    #endregion
    #region New ECULIST
    /// <summary>
    /// model for vehicle List
    /// </summary>
    public class VehicleListModelClass
    {
        /// <summary>
        /// The key here is 'cOemname' with a lower-case n, unlike the internal model.
        /// </summary>
        [JsonProperty("cOemname")]
        public string COemName { get; set; }

        [JsonProperty("cBase")]
        public string CBase { get; set; }

        [JsonProperty("cECUList")]
        public string CECUList { get; set; }

        [JsonProperty("cModelYear")]
        public string CModelYear { get; set; }

        [JsonProperty("cModelName")]
        public string CModelName { get; set; }

        [JsonProperty("cType")]
        public string CType { get; set; }

        [JsonProperty("cVariantName")]
        public string CVariantName { get; set; }
    }

    public class VehicleLIstRootClass
    {
        
        /// <summary>
        /// The root key starts with a capital V, unlike the internal root's 'vehicleDetail'.
        /// </summary>
        [JsonProperty("VehicleDetail")]
        public List<VehicleListModelClass> VehicleDetail { get; set; }
    }
    #endregion
}
