/*
 * Runs as a Windows service that hosts a web API over HTTPS on localhost port 7779 and, outside
 * Mono, also over a local net.pipe address. On start, OmniWebServiceHelper installs bundled
 * certificates into the local machine stores, binds the SSL certificate to the port with netsh
 * when that certificate is newly added, and opens the host. OmniWebServiceAPI is one shared
 * instance that forwards each call to a per-user OmniClient pipe client. It finds that client
 * through two maps filled by RegisterPipe and LogonUser, then turns the delimited text replies
 * into data contract objects or JSON strings. The same helper can also run in console mode, where
 * it blocks until Enter is pressed.
 */
using System;
using System.Collections.Concurrent;	//ConcurrentDictionary
using System.Collections.Generic;	//List
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;									// [ServiceBehavior]
using System.ServiceProcess;
using System.Runtime.Serialization;        // [DataMemberAttribute]

using OmniPipeInterface;


namespace ZendaVo.OmniPass.OmniWebService
{

    /// <summary>
    /// Returned by GetAvailablePlugins, one per colon-separated triple in the reply.
    /// </summary>
    [DataContract]
    public class PluginInfo
    {
        [DataMember]
        public string PluginOPUID;

        [DataMember]
        public string PluginName;

        [DataMember]
        public string PluginInitMsg;

    }

    [DataContract]
    public class VaultInfo
    {
        [DataMember]
        public string FriendlyName;
    }
    
    /// <summary>
    /// Filled by GetStatus from a reply of the form message:code:OPUID.
    /// </summary>
    [DataContract]
    public class StatusInfo
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public string PluginOPUID { get; set; }
    }

    /// <summary>
    /// Service entry object that holds no hosting logic of its own and hands start and stop to the
    /// helper. The fully qualified System.ServiceModel.Web.WebServiceHost used by the helper is a
    /// different class from this one.
    /// </summary>
    public class WebServiceHost : ServiceBase
    {
        private readonly OmniWebServiceHelper _omniWebServiceHelper;

        #region ctor
        /// <summary>
        /// Constructor inicializa a classe.
        /// </summary>
        public WebServiceHost()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // Passing false selects service mode: Start returns once the host is open and rethrows
            // failures, so the service manager sees the start fail.
            _omniWebServiceHelper = new OmniWebServiceHelper(false,Properties.Resources.ResourceManager, System.Reflection.Assembly.GetExecutingAssembly());
        }
        #endregion

        #region ServiceBase Overrides
        /// <summary>
        /// This method is called by the service manager when this service is started.
        /// </summary>
        /// <param name="args">The parameter args is not used.</param>
        protected override void OnStart(string[] args)
        {
            // Certificate setup and host opening both complete before OnStart returns.
            _omniWebServiceHelper.Start();
        }
 
        /// <summary>
        /// Esse método é chamado pelo gerente de serviço quando o serviço é eliminado
        /// </summary>
        protected override void OnStop()
        {
            // Closes the host if one was created.
            _omniWebServiceHelper.Stop();
        }
        #endregion
        #region Private Fields
 
        private System.ComponentModel.IContainer components;
 
        #endregion
 
        #region Dispose
 
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
 
        #endregion
 
        #region Component Designer generated code
 
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "OmniWebService";
        }
 
        #endregion
    }


    /// <summary>
    /// Start-up logic shared by the service and a console host; the resource manager supplies the
    /// certificate bytes, and the assembly supplies the GUID used as the application id of the SSL
    /// binding.
    /// </summary>
    public class OmniWebServiceHelper
    {
        #region Private Fields
        private System.ServiceModel.ServiceHost _omniWebServiceAPIHost = null;
        private bool _isConsoleApp;
        private System.Resources.ResourceManager _resourceManager;
        private System.Reflection.Assembly _callingAsm;

        #endregion
        public OmniWebServiceHelper(bool isConsoleApp,System.Resources.ResourceManager resourceManager, System.Reflection.Assembly asm)
        {
            _isConsoleApp = isConsoleApp;
            _resourceManager = resourceManager;
            _callingAsm = asm;
        }

        /// <summary>
        /// Installs certificates first, then creates and opens the host. In console mode the method
        /// waits for Enter and the finally block closes the host, so it returns only after the
        /// service has stopped; in service mode the host stays open after return.
        /// </summary>
        public void Start()
        {
            try
            {
                // We need to make sure the certificates are added before we house our service
                InstallCertificate();
                // Both this address and the netsh binding read _portAddress, so the HTTPS listener
                // and its certificate binding stay on the same port.
                Uri base_address = new Uri("https://" + "localhost" + ":" + _portAddress + "/OmniWebServiceAPI");
                Uri pipeAddress = new Uri("net.pipe://" + "localhost" +  "/OmniWebServiceAPI");   

                // Fully qualified because WebServiceHost in this namespace names the Windows
                // service class.
                _omniWebServiceAPIHost = new System.ServiceModel.Web.WebServiceHost(typeof(OmniWebServiceAPI), new Uri[] { base_address });
                // The HTTPS endpoint with its transport security: Mono's automatic one for the base address has none.
                _omniWebServiceAPIHost.AddServiceEndpoint(typeof(IOmniWebServiceAPI), new System.ServiceModel.WebHttpBinding(System.ServiceModel.WebHttpSecurityMode.Transport), base_address);
                // Mono's WebServiceHost puts its web behavior on every endpoint, and refuses a net.pipe one.
                if (Type.GetType("Mono.Runtime") == null)
                _omniWebServiceAPIHost.AddServiceEndpoint(typeof(IOmniWebServiceAPI), new System.ServiceModel.NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.Transport), pipeAddress);
                // Failure to open either endpoint throws into the catch block below.
                _omniWebServiceAPIHost.Open();

                // Console mode keeps the host open until Enter is pressed; the finally block then
                // closes it.
                if (_isConsoleApp)
                {
                    Console.WriteLine("OmniWebServiceAPI address  : " + base_address);
                    Console.WriteLine("Press enter key to terminate service.");
                    Console.WriteLine();
                    Console.ReadLine();
                }
            }

            catch (Exception exc)
            {
                if (_isConsoleApp)
                {
                    Console.WriteLine(exc.Message);
                    Console.WriteLine(exc.StackTrace);
                    Console.ReadLine();
                }
                // Abort is wrapped because the host is still null when certificate setup threw
                // before it was created.
                try { _omniWebServiceAPIHost.Abort(); }
                catch { }
                // a service that hosts nothing fails to start
                if (!_isConsoleApp)
                    throw;
            }
            finally
            {
                // Runs after both success and failure in console mode, so the console host never
                // outlives Start.
                if (_isConsoleApp)
                    Stop();
            }
        } 

        /// <summary>
        /// Close failures are ignored, and the host reference is kept, so a second Stop calls Close
        /// again.
        /// </summary>
        public void Stop()
        {
            if (_omniWebServiceAPIHost != null)
            {
                try
                {
                    _omniWebServiceAPIHost.Close();
                }
                catch { }
            }
        } 

        
        /// <summary>
        /// Installs three certificates from resources: a proxy root with its private key into the
        /// machine Root store, a second root without a key into Root, and the localhost certificate
        /// with its key into the machine personal store, which also triggers the port binding. The
        /// storage flags place private keys in the machine key set and keep them after the objects
        /// are released.
        /// </summary>
        private void InstallCertificate()
        {
            X509Certificate2 certificate = null;

            certificate = new X509Certificate2(
                (byte[])_resourceManager.GetObject("OmniPassProxyRoot"),
                "CERTIFICATE_PASSWORD_PLACEHOLDER",
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            bool certAdded = this.AddCertificate(certificate, StoreName.Root, StoreLocation.LocalMachine, false);
            
            // The key-file permission change runs only when the proxy root was not already in the
            // store, so it happens once per install.
            if(certAdded == true)
                ChangeProxyCertACL();



            certificate = new X509Certificate2(
                (byte[])_resourceManager.GetObject("OmniPassRoot"));
            this.AddCertificate(certificate, StoreName.Root, StoreLocation.LocalMachine, false);

            // ok now do the SSL binding
            certificate = new X509Certificate2(
                (byte[])_resourceManager.GetObject("localhost"),
                "CERTIFICATE_PASSWORD_PLACEHOLDER",                 // Password
                (X509KeyStorageFlags.MachineKeySet|X509KeyStorageFlags.PersistKeySet)
                );
            // Passing true makes AddCertificate rebind the port, but only when this certificate
            // was not already present.
            this.AddCertificate(certificate, StoreName.My, StoreLocation.LocalMachine, true);

        }


        /// <summary>
        /// Returns true only when the certificate was absent and has now been added; a certificate
        /// already in the store leaves the store, the key and the port binding untouched.
        /// </summary>
        private bool AddCertificate(X509Certificate2 certificate,
                                    StoreName storeName,
                                    StoreLocation storeLocation,
                                    bool isConfigurePort)
        {
            bool fRet = false;
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);

            if (store.Certificates.Contains(certificate) == false)
            {
                store.Add(certificate);
                // Mono's store drops the private key that PersistKeySet keeps on Windows: keep it in the
                // machine key container named by the thumbprint, where the SSL binding (netsh) reads it.
                if (certificate.HasPrivateKey && Type.GetType("Mono.Runtime") != null)
                {
                    RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = certificate.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore });
                    key.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
                    key.PersistKeyInCsp = true;
                }
                if (isConfigurePort == true)
                    this.ConfigurePortWithSslCertificate(certificate.Thumbprint);
                
                store.Close();
                fRet = true;
            }

            store.Close();
            return fRet;
        }

        /// <summary>
        /// Port for both the HTTPS base address and the netsh SSL binding.
        /// </summary>
        private ushort _portAddress = 7779;
        private void ConfigurePortWithSslCertificate(string strThumbPrint)
        {

            // get the assembly GUID so that we can detect our ssl cert
            GuidAttribute assemblyGuid = (GuidAttribute)_callingAsm.GetCustomAttributes(typeof(GuidAttribute), true)[0];

            // delete any existing SSL cert binding
            string strArgForDeleteSSLCert1 = "http delete sslcert ipport=127.0.0.1:" + _portAddress;
            string strArgForDeleteSSLCert2 = "http delete sslcert ipport=[::1]:" + _portAddress;

            // now add our new SSL cert binding
            string strArgForAddSSLCert1 = "http add sslcert ipport=127.0.0.1:" + _portAddress + " certhash=" + strThumbPrint + " appid={" + assemblyGuid.Value + "}";
            string strArgForAddSSLCert2 = "http add sslcert ipport=[::1]:" + _portAddress + " certhash=" + strThumbPrint + " appid={" + assemblyGuid.Value + "}";

            StartProcess(strArgForDeleteSSLCert1, "netsh.exe");
            StartProcess(strArgForDeleteSSLCert2, "netsh.exe");

            StartProcess(strArgForAddSSLCert1, "netsh.exe");
            StartProcess(strArgForAddSSLCert2, "netsh.exe");
        }

        
        /// <summary>
        /// Starts the program directly rather than through the shell. It drains standard output
        /// before WaitForExit so a full output pipe cannot stall the child, and it does not check
        /// the exit code.
        /// </summary>
        private void StartProcess(string strArg, string applicationName)
        {
            Process process = new Process();
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = applicationName,
                Arguments = strArg
            };
            process.StartInfo = processStartInfo;
            process.Start();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// Grants the given account read access to the private key file of a certificate whose key
        /// is an RSACryptoServiceProvider; other key types are left alone.
        /// </summary>
        private static void AddAccessToCertificate(X509Certificate2 cert, System.Security.Principal.SecurityIdentifier securityIdentifier)
        {
            RSACryptoServiceProvider privateKey = cert.PrivateKey as RSACryptoServiceProvider;
            if (privateKey != null)
            {
                string publicKeyFileName = FindKeyLocation(privateKey.CspKeyContainerInfo.UniqueKeyContainerName);
                var fileName = publicKeyFileName + "\\" + privateKey.CspKeyContainerInfo.UniqueKeyContainerName;
                FileInfo fileInfo = new FileInfo(fileName);
                FileSecurity fSecurity = fileInfo.GetAccessControl();
                fSecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier, FileSystemRights.Read, AccessControlType.Allow));
                fileInfo.SetAccessControl(fSecurity);
            }
        }

        /// <summary>
        /// Looks first in the machine key folder under common application data, then in each
        /// subfolder of the per-user RSA key folder, and returns the folder holding a file with
        /// that name; when none matches, it returns a fixed message text instead of a folder.
        /// </summary>
        private static string FindKeyLocation(string keyFileName)
        {
            string windowsAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string path = windowsAppData  + "\\Microsoft\\Crypto\\RSA\\MachineKeys";

            string[] files = System.IO.Directory.GetFiles(path, keyFileName);
            if (files.Length > 0)
                return path;

             windowsAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
             path = windowsAppData + "\\Microsoft\\Crypto\\RSA\\" ;
            var directories = System.IO.Directory.GetDirectories(path);
            if (directories.Length > 0)
            {
                foreach (string di in directories)
                {
                    files = System.IO.Directory.GetFiles(di, keyFileName);
                    if (files.Length != 0)
                        return di ;
                }
            }
            return "Private key exists but is not accessible";
        }

        /// <summary>
        /// Finds the proxy root in the machine Root store by its issuer name and grants
        /// Authenticated Users read access to its key file; only the first match is used, and
        /// InstallCertificate calls this only right after adding that certificate.
        /// </summary>
        private void ChangeProxyCertACL()
        {
            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            rootStore.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection rootCertificates = rootStore.Certificates.Find(
                                              X509FindType.FindByIssuerDistinguishedName,
                                              "CN=OmniPassProxyRoot, O=OmniPassProxyRoot, OU=Created by http://www.zendavo.com",
                                              false);   // the root just added; Mono's Verify() fails every self-signed root
            OmniWebServiceHelper.AddAccessToCertificate(rootCertificates[0], new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid,
                                                          null));
            //Close the store
            rootStore.Close();

        }



        
    }

    /// <summary>
    /// One instance serves every call and calls may run at the same time, so the two maps are
    /// shared by all clients and are concurrent dictionaries.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, // .PerCall,Session or Single
                     ConcurrencyMode = ConcurrencyMode.Multiple)]       // Single or Multiple
    public class OmniWebServiceAPI: IOmniWebServiceAPI
    {
        const int AUTHSTAT_COMPLETE_SUCCESS		= 33;
        const int AUTHSTAT_COMPLETE_FAILURE		= 34;
        const int AUTHSTAT_DEVICE_SWITCH		= 35;
        const int AUTHSTAT_OPERATION_CANCELED	= 6;
        const int AUTHSTAT_FAILURE				= 5;

        /// <summary>
        /// Pipe client per user id, created by RegisterPipe.
        /// </summary>
        private ConcurrentDictionary<string, OmniPipeInterface.OmniClient> m_PiperServerMap;
        /// <summary>
        /// Maps user names to user ids (from RegisterPipe) and token ids to the first field of the
        /// logon reply (from LogonUser); GetPipeServer treats either value as a key into the client
        /// map.
        /// </summary>
        private ConcurrentDictionary<string, string> m_UserMap;  

        public OmniWebServiceAPI()
        {
            m_PiperServerMap = new ConcurrentDictionary<string, OmniPipeInterface.OmniClient>();
            m_UserMap = new ConcurrentDictionary<string, string>();  
        }

        /// <summary>
        /// Parses a reply of comma-separated OPUID:name:message triples and drops items without
        /// exactly three parts, so P1:Face:Ready,x gives one plugin. A reply of nothing, a null
        /// reply or an unknown token gives null, while an empty reply gives an empty list.
        /// </summary>
        public List<PluginInfo> GetAvailablePlugins(string TokenID)
        {
            List< PluginInfo> ListPlugins = null;
            OmniClient piper = GetPipeServer(TokenID);
            if(piper != null)
            {
                string strResult = piper.GetAvailablePlugins(TokenID);
                if(strResult != "nothing" && strResult != null)
                {
                    ListPlugins = new List<PluginInfo>();
                    string[] strPluginInfo = strResult.Split(',');
                    foreach(string strp in strPluginInfo)
                    {
                        string[] strp1 = strp.Split(':');
                        if(strp1.Length == 3)
                        {
                            PluginInfo plugin = new PluginInfo();
                            plugin.PluginOPUID = strp1[0]; 
                            plugin.PluginName = strp1[1];
                            plugin.PluginInitMsg = strp1[2];

                            ListPlugins.Add(plugin);
                        }

                    }
                }
            }

            return ListPlugins;
        }

        /// <summary>
        /// Logs on with operation 2 through the client registered for this user name, then splits
        /// the reply on commas. For the reply u42,T9, token T9 is mapped to u42 so later
        /// token-based calls find the same client, and the caller gets {"TokenID":"T9"}. Without a
        /// client the result is empty, and a reply of nothing is returned unchanged.
        /// </summary>
        public string LogonUser(string UserName)
        {
            string jsonObj = "";
            string strResult = "";
            string TokenID = "";

            OmniClient piper = GetPipeServer(UserName);
            if(piper != null)
            {
                jsonObj = piper.LogonAsyncUser(UserName, 2);
                if(jsonObj != null && jsonObj != "nothing")
                {
                    string[] strLogonResult = jsonObj.Split(',');
                    strResult = strLogonResult[0];
                    TokenID = strLogonResult[1];
                    m_UserMap[TokenID] = strResult;
                    jsonObj = "{\"TokenID\":\"" + TokenID +"\"}";
                }
            }

            return jsonObj;

        }

        /// <summary>
        /// Splits the reply on plus signs and skips empty pieces, so Mail+Bank+ gives two vaults;
        /// nothing, null or an unknown token gives null.
        /// </summary>
        public List<VaultInfo> IsPageRemembered(string TokenID, string VaultID)
        {
            string strResult;
            List<VaultInfo> ListVault = null;
            OmniClient piper = GetPipeServer(TokenID);
            if(piper != null)
            {
                strResult = piper.IsPageRemembered(TokenID, VaultID);
                if(strResult != "nothing" && strResult != null)
                { 
                    ListVault = new List<VaultInfo>();
                    string[] strVaultInfo = strResult.Split('+');
                    foreach(string strVault in strVaultInfo)
                    {
                        if( strVault != "")
                        {
                           VaultInfo vault = new VaultInfo(); 
                           vault.FriendlyName = strVault;
                           ListVault.Add(vault);
                        }
                        
                    }
                }
            }

            return ListVault;
        }

        /// <summary>
        /// Returns the reply unchanged, or an empty string when the token has no client.
        /// </summary>
        public string GetVaultScript(string TokenID, string VaultID, string FriendlyName)
        {
            string strResult = "";
            OmniClient piper = GetPipeServer(TokenID);
            if(piper != null)
            {
                strResult = piper.GetVaultScript(TokenID, VaultID, FriendlyName);

            }
            return strResult;
        }

        /// <summary>
        /// Returns false when the token maps to no client, otherwise the client's comparison of its
        /// reply with True.
        /// </summary>
        public bool ValidateUserASync(string TokenID)
        {
            OmniClient piper = GetPipeServer(TokenID);
            if(piper != null)
            {
                return piper.ValidateUserASync(TokenID);
            }
            return false;
        }

        public bool SetSelectedPlugin(string TokenID, string OPUID)
        {
            OmniClient piper = GetPipeServer(TokenID);
            if (piper != null)
            {
                return piper.SetSelectedPlugin(TokenID, OPUID);
            }

            return false;
        }

        public bool SetPluginParam(string TokenID, string OPUID, string Param)
        {
            OmniClient piper = GetPipeServer(TokenID);
            if (piper != null)
            {
                return piper.SetPluginParam(TokenID, OPUID, Param);
            }

            return false;
        }

        /// <summary>
        /// Both values are escaped with JavaScriptStringEncode before going into the JSON text; an
        /// unknown token gives an empty string rather than JSON.
        /// </summary>
        public string GetPluginParam(string TokenID, string OPUID)
        {
            string jsonObj = "";
            string strResult = "";
            OmniClient piper = GetPipeServer(TokenID);
            if (piper != null)
            {
                strResult = piper.GetPluginParam(TokenID, OPUID);
                jsonObj = "{\"PluginOPUID\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(OPUID) + "\",";
                jsonObj += "\"Param\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(strResult) + "\"}";
            }
            return jsonObj;
        }

        /// <summary>
        /// The client's reply is not used; true is returned in every case.
        /// </summary>
        public bool CancelValidateAsync(string TokenID)
        {
            OmniClient piper = GetPipeServer(TokenID);
            if (piper != null)
            {
                piper.CancelValidateAsync(TokenID);
            }
            return true;
        }

        /// <summary>
        /// Splits the reply on colons, so Waiting:0:P1 gives Message Waiting, ErrorCode 0 and
        /// PluginOPUID P1. A null reply, nothing or an unknown token gives null.
        /// </summary>
        public StatusInfo GetStatus(string TokenID)
        {
            string strResult = "";
            StatusInfo status = null;
            OmniClient piper = GetPipeServer(TokenID);
            if (piper != null)
            {
                strResult = piper.GetStatus(TokenID);
                if (strResult != null && strResult != "nothing")
                {
                    string[] strStatusArray = strResult.Split(':');
                    status = new StatusInfo();
                    status.Message = strStatusArray[0];
                    status.ErrorCode = Convert.ToInt32(strStatusArray[1]);
                    status.PluginOPUID = strStatusArray[2];
                }


            }
            return status;
        }

        /// <summary>
        /// Links a user name to a user id and opens a pipe client for that id if none exists; if
        /// the name is already known, the client found through its old mapping reconnects first.
        /// The pipe name is the fixed prefix followed by the id in upper case, so id ab7 gives
        /// OMINPASS_LOCALHOST_AB7. An id that already has a client leaves the name mapping as it
        /// was. Exceptions are swallowed, and the return value is always empty.
        /// </summary>
        public string RegisterPipe(string username, string userid)
        {
            try
            {
                // if user already exist, close old session  
                if (m_UserMap.ContainsKey(username))
                {
                    OmniClient om_Old = GetPipeServer(username);
                    if (om_Old != null)
                    {

                        om_Old.ReConnectToServer();
                    }
                }

                if (!m_PiperServerMap.ContainsKey(userid))
                {
                    OmniClient piper = new OmniClient();
                    if (piper != null)
                    {
                        string pipename = "OMINPASS_LOCALHOST_" + userid.ToUpper();
                        // Connection failures are not reported here; the client is stored anyway,
                        // and its requests return empty until a reconnect succeeds.
                        piper.ConnectToServer(pipename);

                        m_UserMap[username] = userid;
                        m_PiperServerMap.TryAdd(userid, piper);
                    }

                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Two-step lookup: the name or token gives a user id through m_UserMap, and that id gives
        /// the client. Unknown keys give null, a null client entry is removed from the map, and any
        /// exception also gives null.
        /// </summary>
        private OmniClient GetPipeServer(string userNameOrTokenID)
        {
            OmniClient OmniCl = null;
            try
            {
                if (!m_UserMap.ContainsKey(userNameOrTokenID))
                {
                    return OmniCl;
                }
                string userid = m_UserMap[userNameOrTokenID];
                if (userid == null)
                {
                    return null;
                }

                if (m_PiperServerMap.ContainsKey(userid))
                {
                    OmniCl = m_PiperServerMap[userid];
                    if (OmniCl != null)
                    {
                        return OmniCl;
                    }
                    else
                    {
                        m_PiperServerMap.TryRemove(userid, out OmniCl);
                    }
                }
            }
            catch (Exception)
            {
                OmniCl = null;
            }
            return OmniCl;

        }
    }
}
