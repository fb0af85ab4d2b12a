namespace ZendaVo.OmniPass.OmniWebService
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Service API that Web Extension can access through XPI
    /// </summary>
    [ServiceContract]
    public interface IOmniWebServiceAPI
    {
        /// <summary>
        /// Return vaults that matches current domain and activation filter
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <param name="VaultID">ID of the vault</param>
        /// <returns>List of Matched Vaults</returns>
        [WebGet(UriTemplate = "IsPageRemembered?tokenid={TokenID}&vid={VaultID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        List<VaultInfo> IsPageRemembered(string TokenID, string VaultID);

        /// <summary>
        /// Retrieve the vault script once account is found as matching this page
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <param name="VaultID">ID of the vault</param>
        /// <param name="FriendlyName">User Name for OmniPass Logon</param>
        /// <returns>Serialized Vault</returns>
        [WebGet(UriTemplate = "GetVaultScript?tokenid={TokenID}&vid={VaultID}&fname={FriendlyName}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetVaultScript(string TokenID, string VaultID, string FriendlyName);

        /// <summary>
        /// Returns the available plugins so that the extension can select one
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <returns>Available Plugins</returns>
        [WebGet(UriTemplate = "GetAvailablePlugins?tokenid={TokenID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        List<PluginInfo> GetAvailablePlugins(string TokenID);

        /// <summary>
        /// Sets username and makes the user logged in for Read Request to Controller
        /// </summary>
        /// <param name="UserName">OmniPass User Name</param>
        /// <returns>Logging On</returns>
        [OperationContract]
        [WebGet(UriTemplate = "LogonUser?uname={UserName}", ResponseFormat = WebMessageFormat.Json)]
        string LogonUser(string UserName);

        /// <summary>
        /// Validate User Asynchronously
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <returns>Validation Start</returns>
        [OperationContract]
        [WebGet(UriTemplate = "ValidateUserASync?tokenid={TokenID}", ResponseFormat = WebMessageFormat.Json)]
        bool ValidateUserASync(string TokenID);

        /// <summary>
        /// Select a plugin to use for Authentication
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <param name="OPUID">OPUID of the selected plugin</param>
        /// <returns>Plugin Is Selected</returns>
        [WebGet(UriTemplate = "SetSelectedPlugin?tokenid={TokenID}&opuid={OPUID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        bool SetSelectedPlugin(string TokenID, string OPUID);

        /// <summary>
        /// Send a parameter to selected plugin.  Used by IE extension
        /// to send parameter that should be associated with plugin
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <param name="OPUID">OPUID of the selected plugin</param>
        /// <param name="Param">parameter to the plugin</param>
        /// <returns>Plugin Is Configured</returns>
        [OperationContract]
        [WebGet(UriTemplate = "SetPluginParam?tokenid={TokenID}&opuid={OPUID}&param={Param}", ResponseFormat = WebMessageFormat.Json)]
        bool SetPluginParam(string TokenID, string OPUID, string Param);

        /// <summary>
        /// Query plugin for parameter.  Used by Plugin - obtains parameter if any from
        /// extension
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <param name="OPUID">OPUID of the selected plugin</param>
        /// <returns>Plugin Parameter</returns>
        [WebGet(UriTemplate = "GetPluginParam?tokenid={TokenID}&opuid={OPUID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetPluginParam(string TokenID, string OPUID);

        /// <summary>
        /// Cancels Validation
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <returns>Cancellation Request Was received</returns>
        [WebGet(UriTemplate = "CancelValidateAsync?tokenid={TokenID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        bool CancelValidateAsync(string TokenID);

        /// <summary>
        /// Get Status
        /// </summary>
        /// <param name="TokenID">Token for Authentication</param>
        /// <returns>Database and LastStatus</returns>
        [WebGet(UriTemplate="GetStatus?tokenid={TokenID}", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        StatusInfo GetStatus(string TokenID);

        /// <summary>
        /// Register Pipe and get Token
        /// </summary>
        /// <param name="username">username used to login to Omnipass</param>
        /// <param name="userid">userid used to login to Omnipass</param>
        /// <returns>token</returns>
        [OperationContract]
        [WebGet(UriTemplate = "RegisterPipe?uname={username}&uid={userid}", ResponseFormat = WebMessageFormat.Json)]
        string RegisterPipe(string username, string userid);
    }
}
