/*
 * Newtonsoft.Json shape for a Groups array of item type, parent, child and item names.
 */
using DorvoRia;
using Newtonsoft.Json;

namespace MileRa.DataModel.GroupModel
{
    public class GroupList
    {
        [JsonProperty("cItemType")]
        public string CItemType { get; set; }

        [JsonProperty("cParentName")]
        public string CParentName { get; set; }

        [JsonProperty("cChildName")]
        public string CChildName { get; set; }

        /// <summary>
        /// The key 'cItemname ' ends with a space, which is part of the key being matched.
        /// </summary>
        [JsonProperty("cItemname ")]
        public string CItemname { get; set; }
    }

    public class GroupRoot
    {
        [JsonProperty("Groups")]
        public GroupList[] GroupListDatas;
    }
}
