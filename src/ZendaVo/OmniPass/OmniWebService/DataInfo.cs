/*
 * Data contracts for the web service: plugin identifier, name and init message; a vault's friendly
 * name; and a status record with message, numeric error code and plugin identifier.
 */
using System.Runtime.Serialization;

namespace ZendaVo.OmniPass.OmniWebService
{
    [DataContractAttribute]
    public class PluginInfo
    {
        [DataMemberAttribute]
        public string PluginOPUID;

        [DataMemberAttribute]
        public string PluginName;

        [DataMemberAttribute]
        public string PluginInitMsg;
    }

    [DataContractAttribute]
    public class VaultInfo
    {
        [DataMemberAttribute]
        public string FriendlyName;
    }

    [DataContractAttribute]
    public class StatusInfo
    {
        [DataMemberAttribute]
        public string Message { get; set; }

        [DataMemberAttribute]
        public int ErrorCode { get; set; }

        [DataMemberAttribute]
        public string PluginOPUID { get; set; }
    }
}
