/*
 * Defines both ends of a named-pipe link that carries text commands from a client to a server,
 * which runs each command against an OpInterface object and sends back a text reply. The client
 * packs each call into a delimited UTF-8 string, writes it asynchronously, reads the reply in the
 * write callback and blocks the caller on an AutoResetEvent until the read callback stores the
 * result. The server keeps a one-instance pipe in a loop of read request, process, write reply and
 * read again, and returns to waiting for a connection when a read or write fails. Server state is
 * kept per token ID in a dictionary of UserAsyncInfo records, which the OpInterface validation
 * callback fills with status events that GetStatus later dequeues one at a time.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Collections.Generic;
using System.Security.Principal;

using System.Threading;
using System.Diagnostics;

namespace OmniPipeInterface
{
    /// <summary>
    /// Shared contract for both pipe ends: the client implements each operation by sending a
    /// command string, and the server implements it by calling the OpInterface object, so every
    /// call has the same signature on both sides.
    /// </summary>
    public abstract class OmniBase
    {
        /// <summary>
        /// Each request and each reply is taken from a single read of at most this many bytes.
        /// </summary>
        public const int BUFSIZE = 81920; // read buffer size
        // Message mode where the platform has it; Unix domain sockets (Mono) carry bytes only.
        public static readonly PipeTransmissionMode PIPEMODE = Environment.OSVersion.Platform == PlatformID.Unix ? PipeTransmissionMode.Byte : PipeTransmissionMode.Message;

        // Interface with OmniPass COM object
        public abstract string LogonAsyncUser(string UserName, uint Operation);
        public abstract string IsPageRemembered(string TokenID, string VaultID);
        public abstract string GetVaultScript(string TokenID, string VaultID, string FriendlyName);
        public abstract string GetAvailablePlugins(string TokenID);
        public abstract bool ValidateUserASync(string TokenID);
        public abstract bool SetSelectedPlugin(string TokenID, string OPUID);
        public abstract bool SetPluginParam(string TokenID, string OPUID, string Param);
        public abstract string GetPluginParam(string TokenID, string OPUID);
        public abstract bool CancelValidateAsync(string TokenID);
        public abstract string GetStatus(string TokenID);
        public abstract string SetActiveToken(string TokenID);
    }
    /// <summary>
    /// Synchronous client: each public operation becomes one request and blocks until its reply
    /// arrives or the exchange fails, with an empty string as the failure result.
    /// </summary>
    public class OmniClient : OmniBase
    {
        NamedPipeClientStream m_pipe;
        /// <summary>
        /// Together with status, tells EndAsyncOperation which End call matches the pending Begin
        /// call.
        /// </summary>
        IAsyncResult ar;                    // For NamedPipeStream Read/Write.
        PipeStatus status;
                                
        AutoResetEvent m_RequestCompleteEvent = null;       // Event to wait for Server's Response
        /// <summary>
        /// Written by GotResponse on the callback thread and read by SendRequestToServer after the
        /// event is signalled.
        /// </summary>
        string m_result = "";

        // PipeSever Name
        string m_PipeServerName = "";

        public OmniClient()
        {
        }

        /// <summary>
        /// Errors are only written to the console, so callers learn the outcome by calling
        /// Connected().
        /// </summary>
        public void ConnectToServer(string serverName)
        {
            try
            {
                // An already connected pipe is kept, and a second call with another server name is
                // then ignored.
                if (Connected())
                {
                    return;
                }
                m_PipeServerName = serverName;
                if (m_pipe != null)
                {
                    m_pipe.Dispose();
                }
                // The server name is the local machine "."; the asynchronous option is what the
                // BeginWrite/BeginRead pairs below rely on.
                m_pipe = new NamedPipeClientStream(".", serverName, PipeDirection.InOut,PipeOptions.WriteThrough | PipeOptions.Asynchronous);
                // Connect() has no timeout here and blocks until a server with this name accepts.
                m_pipe.Connect();
                // ReadMode can be set only once the pipe is connected, so it has to follow
                // Connect().
                m_pipe.ReadMode = PIPEMODE;

                // The event is created once and then reused across reconnects.
                if (m_RequestCompleteEvent == null)
                {
                    m_RequestCompleteEvent = new AutoResetEvent(false);
                }
            }
            catch (Exception ex)
            {
                Console.Write("OmniClient-ConnectToServer {0}", ex.Message);
            }
        }

        /// <summary>
        /// Tears down the current pipe, waking any blocked request, and connects again under the
        /// name saved by the last ConnectToServer call.
        /// </summary>
        public void ReConnectToServer()
        {
            try
            {
                CloseConnection();
                ConnectToServer(m_PipeServerName);
            }
            catch (Exception ex)
            {
                Console.Write("OmniClient-ConnectToServer {0}", ex.Message);
            }
        }

        /// <summary>
        /// True only when a pipe exists and reports itself connected; a server that has gone away
        /// makes this false even though m_pipe is still set.
        /// </summary>
        public bool Connected()
        {
            if (m_pipe != null && m_pipe.IsConnected) 
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless ConnectToServer has created both the pipe and the event; afterwards
        /// m_pipe is null and Connected() returns false.
        /// </summary>
        void CloseConnection()
        {
            if (m_pipe != null && m_RequestCompleteEvent != null)
            {
                // Set releases a thread blocked in SendRequestToServer; Reset then clears the
                // signal if nobody was waiting, so the next request does not return before its
                // reply.
                m_RequestCompleteEvent.Set();
                m_RequestCompleteEvent.Reset();

                // close the pipe, then end any outstanding communication that it cut short.
                m_pipe.Close();
                EndAsyncOperation();

                // ar and status are cleared after the pipe is gone so no later EndAsyncOperation
                // calls End on a disposed stream.
                m_pipe.Dispose();
                m_pipe = null;

                ar = null;
                status = PipeStatus.NONE;
            }
        }

        // If a communication is in pending, cacel it.
        void EndAsyncOperation()
        {
            try
            {
                if (ar != null)
                {
                    // Only the pending read or write is ended; any other status leaves ar
                    // untouched until it is cleared below.
                    switch (status)
                    {
                        case PipeStatus.WAITREAD:
                            m_pipe.EndRead(ar);
                            break;
                        case PipeStatus.WAITWRITE:
                            m_pipe.EndWrite(ar);
                            break;
                    }

                    ar = null;
                }
            }
            catch (Exception ex)
            {
                // ar is cleared even when End throws, so the same result is never ended twice.
                ar = null;
                Console.Write("OmniClient-EndAsyncOperation {0}", ex.Message);
                
            }
        }


        /// <summary>
        /// Returns the server's reply text, or an empty string when not connected or when any step
        /// of the exchange fails.
        /// </summary>
        public string SendRequestToServer(string request)
        {
            byte[] data;
            // The lock lets only one exchange at a time use ar, status, m_result and the shared
            // event.
            lock (this)
            {
                // Cleared first so a failed exchange returns an empty string instead of the
                // previous reply.
                m_result = "";

                if (!Connected())
                {
                    return m_result;
                }
                try
                {
                    // write the request from client to server
                    data = Encoding.UTF8.GetBytes(request);
                    // The write runs asynchronously; WriteDone continues with the read and
                    // GotResponse finally signals the event.
                    ar = m_pipe.BeginWrite(data, 0, data.Length, WriteDone, null);
                    // Set after BeginWrite returns, so a write that completes very quickly can
                    // have its callback run before this line.
                    status = PipeStatus.WAITWRITE;
                }
                catch (Exception ex)
                {
                    Console.Write("OmniClient-SendRequestToServer {0}", ex.Message);
                    // Signalled here so that the WaitOne in finally returns at once instead of
                    // waiting for a reply that will never come.
                    m_RequestCompleteEvent.Set();
                    EndAsyncOperation();
                }
                finally
                {
                    // Every path ends with the event set once (by GotResponse, a callback catch or
                    // the catch above), and the AutoResetEvent resets itself when this wait
                    // returns.
                    m_RequestCompleteEvent.WaitOne();
                }
                return m_result;
            }
        }

        // This function called when write request done.
        // Then read the response from server
        void WriteDone(IAsyncResult result)
        {
            try
            {
                // Completes the write begun in SendRequestToServer before the reply is read.
                m_pipe.EndWrite(result);
                ar = null;

                byte[] data = new byte[BUFSIZE];
                // The buffer travels as AsyncState so GotResponse can decode exactly the bytes
                // that arrived.
                ar = m_pipe.BeginRead(data, 0, data.Length, GotResponse, data);
                status = PipeStatus.WAITREAD;
            }
            catch (Exception ex)
            {
                Console.Write("OmniClient-WriteDone {0}", ex.Message);
                EndAsyncOperation();
                // Wakes the waiting sender, which then returns the empty m_result.
                m_RequestCompleteEvent.Set();

                
            }
        }

        // This function called when communication server done.
        void GotResponse(IAsyncResult result)
        {
            try
            {
                // One read is taken as the whole reply; the byte count limits decoding to the part
                // of the buffer that was filled.
                int bytesRead = m_pipe.EndRead(result);
                ar = null;

                byte[] data = (byte[])result.AsyncState;
                // copy data
                m_result = Encoding.UTF8.GetString(data, 0, bytesRead);

                Console.WriteLine("Server response: " + Encoding.UTF8.GetString(data, 0, bytesRead));
            }
            catch (Exception ex)
            {
                Console.Write("OmniClient-GotResponse {0}", ex.Message);
                EndAsyncOperation();
            }
            finally
            {
                // Signalled on success and failure alike so the sender never stays blocked on a
                // completed exchange.
                m_RequestCompleteEvent.Set();
            }
        }

        // Interface with OmniPass COM object
        public override string LogonAsyncUser(string UserName, uint Operation)
        {
            // Fields are joined with ';' and the server splits on ';' into at most four parts.
            // Example: user "u1" with Operation 3 is sent as "LogonAsyncUser;u1;3".
            string command = "LogonAsyncUser;" + UserName + ";" + Operation.ToString();
            return SendRequestToServer(command);
        }

        public override string SetActiveToken(string TokenID)
        {
            string command = "SetActiveToken;" + TokenID;
            return SendRequestToServer(command);
        }

        public override string IsPageRemembered(string TokenID, string VaultID)
        {
            string command = "IsPageRemembered;" + TokenID + ";" + VaultID;
            return SendRequestToServer(command);
        }

        public override string GetVaultScript(string TokenID, string VaultID, string FriendlyName)
        {
            string command = "GetVaultScript;" + TokenID + ";" + VaultID + ";" + FriendlyName;
            return SendRequestToServer(command);
        }

        public override string GetAvailablePlugins(string TokenID)
        {
            string command = "GetAvailablePlugins;" + TokenID;
            return SendRequestToServer(command);
        }

        public override bool ValidateUserASync(string TokenID)
        {
            string command = "ValidateUserASync;" + TokenID;
            // The server answers bool results with bool.ToString(), so only "True" means success;
            // "False", "nothing" or an empty result all give false.
            return SendRequestToServer(command) == "True";
        }

        public override bool SetSelectedPlugin(string TokenID, string OPUID)
        {
            string command = "SetSelectedPlugin;" + TokenID + ";" + OPUID;
            return SendRequestToServer(command) == "True";
        }

        public override bool SetPluginParam(string TokenID, string OPUID, string Param)
        {
            // This command alone uses ':' as separator, matching the server's special case for it.
            // Example: token "T1", OPUID "ab", Param "x:y" becomes "SetPluginParam:T1:ab:x:y", and
            // the server's four-part split keeps "x:y" whole.
            string command = "SetPluginParam:" + TokenID + ":" + OPUID + ":" + Param;
            return SendRequestToServer(command) == "True";
        }

        public override string GetPluginParam(string TokenID, string OPUID)
        {
            string command = "GetPluginParam;" + TokenID + ";" + OPUID;
            return SendRequestToServer(command);
        }

        public override bool CancelValidateAsync(string TokenID)
        {
            string command = "CancelValidateAsync;" + TokenID;
            return SendRequestToServer(command) == "True";
        }

        public override string GetStatus(string TokenID)
        {
            string command = "GetStatus;" + TokenID;
            return SendRequestToServer(command);
        }
    }

    /// <summary>
    /// Per-token server record: the user ID from logon, whether a validation callback reported
    /// complete success, and a queue of callback events waiting for GetStatus.
    /// </summary>
    class UserAsyncInfo
    {
        public string m_UserID {get; set;}
        public bool m_ValidationStatus { get; set;}
        public Queue<PluginInfo> m_PluginInfoQueue { get; set; }
        /// <summary>
        /// New records start unvalidated with an empty event queue.
        /// </summary>
        public UserAsyncInfo()
        {
            m_PluginInfoQueue = new Queue<PluginInfo>();
            m_ValidationStatus = false;
        }

        /// <summary>
        /// Empties the event queue when the record is finalized.
        /// </summary>
        ~UserAsyncInfo()
        {
            if (m_PluginInfoQueue != null)
            {
                m_PluginInfoQueue.Clear();
            }
        }
        /// <summary>
        /// One validation callback event as stored for GetStatus: token, device ID in hex, message
        /// and error code.
        /// </summary>
        public class PluginInfo
        {
            public string m_TokenID {get; set;}
            public string m_PluginOPUID { get; set;}
            public string m_PluginMessage { get; set;}
            public int m_PluginErrorCode { get; set;}
            public PluginInfo()
            {
            }
        }
    }

    /// <summary>
    /// Single-client server that answers pipe commands by calling the OpInterface object; a token
    /// must be in m_UserInfoMap, which LogonAsyncUser fills, before any other operation reaches the
    /// OpInterface.
    /// </summary>
    public class OmniServer : OmniBase
    {
        NamedPipeServerStream m_pipe;
        IAsyncResult ar;                    // For NamedPipeStream Read/Write.
        PipeStatus status;

        // OmniAuth Status
        const int AUTHSTAT_COMPLETE_SUCCESS   = 33;
        const int AUTHSTAT_COMPLETE_FAILURE   = 34;
        const int AUTHSTAT_DEVICE_SWITCH      = 35;
        const int AUTHSTAT_OPERATION_CANCELED = 6;
        const int AUTHSTAT_FAILURE            = 5;

        // OmniPass COM object Interface 
        public ZendaVo.OmniPass.OpInterface _opInterface;

        // Async Call back function
        ZendaVo.OmniPass.OpInterface.ValidateUserASyncCallBack m_asynccallback;

        // User needs for Async cancel
        Dictionary <string, UserAsyncInfo> m_UserInfoMap;
        /// <summary>
        /// Together with m_tokenid, holds the IDs of the most recent successful logon; m_tokenid is
        /// what the next logon cancels first.
        /// </summary>
        private string m_UserID = "";           
        private string m_tokenid = "";
        private string m_UserName = "";

        // NamePipe Severname
        string m_PipeServerName = "";

        /// <summary>
        /// The callback delegate is kept in a field, which keeps it reachable for as long as this
        /// server lives while the OpInterface may still call it.
        /// </summary>
        public OmniServer()
        {
            m_pipe = null;

            // Create OmniPass OpInterface interface object
            _opInterface = new ZendaVo.OmniPass.OpInterface();

            // OmniPass Interface related to Async interface
            m_asynccallback = new ZendaVo.OmniPass.OpInterface.ValidateUserASyncCallBack(ValidateUserASyncCallBack);

            // Keyed by token ID; entries are added by LogonAsyncUser and removed only by GetStatus
            // after a cancelled event.
            m_UserInfoMap = new Dictionary<string, UserAsyncInfo>();
        }

        // Start Server
        public void StartServer(string servername)
        {
            // A second call is ignored while a pipe exists, whatever name it passes.
            if (m_pipe != null)
            {
                // If the pipe is initialized already, do nothing
                return;
            }
            try
            {
                // A maximum of one instance means only one client can be connected at a time.
                m_pipe = new NamedPipeServerStream(servername,PipeDirection.InOut, 1, PIPEMODE, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
                ar = m_pipe.BeginWaitForConnection(ClientConnected, null);
                status = PipeStatus.WAITCONNECTION;
            }
            catch (Exception)
            {
                return;
            }

            // The name is saved only when pipe creation and the first wait both succeeded.
            m_PipeServerName = servername;
        }

        /// <summary>
        /// Ends any pending operation and disconnects; every error is swallowed, including a null
        /// m_pipe when the server never started.
        /// </summary>
        ~OmniServer()
        {
            try
            {       
                 if (m_UserInfoMap != null)
                 {
                     m_UserInfoMap.Clear();
                 }
                EndAsyncOperation();
                m_pipe.Disconnect();
            }
            catch (Exception)
            {
            }
        }


        // This function called when Client connected.
        void ClientConnected(IAsyncResult result)
        {
            try
            {
                // Completes the connection wait; from here the read, process and write loop
                // begins.
                m_pipe.EndWaitForConnection(result);
                ar = null;

                byte[] data = new byte[BUFSIZE];

                // read the request from client.
                m_pipe.BeginRead(data, 0, data.Length, GotRequest, data);
                // The buffer is passed as AsyncState so GotRequest can decode the bytes read into
                // it.
                status = PipeStatus.WAITREAD;
            }
            catch (Exception ex)
            {
                Console.Write("OmniServer-ClientConnected {0}", ex.Message);
                return;
            }
        }

        // This function called when a request arrives. 
        // Then write response to client.
        void GotRequest(IAsyncResult result)
        {
            try
            {
                // One read is taken as one whole request of at most BUFSIZE bytes.
                int bytesRead = m_pipe.EndRead(result);
                ar = null;

                byte[] data = (byte[])result.AsyncState;

                string request = Encoding.UTF8.GetString(data, 0, bytesRead);

                // Process procedure; a command that fails is answered "nothing"
                string retString = "";
                // Bad input such as missing fields or a non-numeric operation throws inside
                // ProcessCommand and is answered here instead of ending the loop.
                try
                {
                    retString = ProcessCommand(request);
                }
                catch (Exception ex)
                {
                    Console.Write("OmniServer-ProcessCommand {0}", ex.Message);
                }
                // An empty result, from a failed command or an empty value, is sent as "nothing",
                // so the client always gets a non-empty reply.
                if (retString == "")
                {
                    retString = "nothing";
                }
                byte[] ret = Encoding.UTF8.GetBytes(retString);
                // WriteDone completes this write and starts reading the next request.
                m_pipe.BeginWrite(ret, 0, ret.Length, WriteDone, null);
                status = PipeStatus.WAITWRITE;
            }
            catch (Exception ex)
            {
                Console.Write("OmniServer-GotRequest {0}", ex.Message);
                // the client left: wait for the next one
                m_pipe.Disconnect();
                // Waiting again for a connection keeps the server usable for a new client after
                // the old one left.
                ar = m_pipe.BeginWaitForConnection(ClientConnected, null);
                status = PipeStatus.WAITCONNECTION;
            }
        }

        /// <summary>
        /// Splits a request into at most four fields and dispatches on the first one; unknown
        /// commands return "nothing". Example: "GetVaultScript;T1;V2;My page" gives fields
        /// "GetVaultScript", "T1", "V2" and "My page".
        /// </summary>
        private string ProcessCommand(string commandstr)
        {
            string[] delimitedstrs;
            // Any request containing this text is split on ':' instead of ';', matching how the
            // client builds SetPluginParam.
            if (commandstr.Contains("SetPluginParam"))
            {
                // With a limit of four, the last field keeps any further separators, so a
                // parameter may itself contain ':'.
                delimitedstrs = commandstr.Split(new char[] { ':' }, 4);
            }
            else
            {
                delimitedstrs = commandstr.Split(new char[] { ';' }, 4);
            }

            if (delimitedstrs.Length < 1)
            {
                return "";
            }
            // Commands with too few fields throw IndexOutOfRangeException at the field access,
            // which GotRequest turns into "nothing".
            switch (delimitedstrs[0])
            {
                case "LogonAsyncUser":
                    {
                        // Convert.ToUInt32 throws on a non-numeric or negative operation field;
                        // that also ends up as "nothing".
                        return LogonAsyncUser(delimitedstrs[1], Convert.ToUInt32(delimitedstrs[2]));
                    }
                case "IsPageRemembered":
                    {
                        return IsPageRemembered(delimitedstrs[1], delimitedstrs[2]);
                    }
                case "GetVaultScript":
                    {
                        return GetVaultScript(delimitedstrs[1], delimitedstrs[2], delimitedstrs[3]);
                    }
                case "GetAvailablePlugins":
                    {
                        return GetAvailablePlugins(delimitedstrs[1]);
                    }
                case "SetSelectedPlugin":
                    {
                        bool ret = SetSelectedPlugin(delimitedstrs[1], delimitedstrs[2]);
                        // bool.ToString() gives "True" or "False", the strings the client compares
                        // against.
                        return ret.ToString();
                    }
                case "SetPluginParam":
                    {
                        bool ret = SetPluginParam(delimitedstrs[1], delimitedstrs[2], delimitedstrs[3]);
                        return ret.ToString();
                    }
                case "GetPluginParam":
                    {
                        return GetPluginParam(delimitedstrs[1], delimitedstrs[2]).ToString();
                    }
                case "CancelValidateAsync":
                    {
                        bool ret = CancelValidateAsync(delimitedstrs[1]);
                        return ret.ToString();
                    }
                case "GetStatus":
                    {
                        return GetStatus(delimitedstrs[1]);
                    }
                case "ValidateUserASync":
                    {
                        bool ret = ValidateUserASync(delimitedstrs[1]);
                        return ret.ToString();
                    }
                case "SetActiveToken":
                    {
                        return SetActiveToken(delimitedstrs[1]);
                    }
                default:
                    break;
            }
            return "nothing";
        }

        // This function called when write response done.
        // Then read the next request from client
        void WriteDone(IAsyncResult result)
        {
            try
            {
                // Completes the reply write started in GotRequest.
                m_pipe.EndWrite(result);
                ar = null;
                // In message mode, WaitForPipeDrain blocks until the client has read the whole
                // reply, so the next read starts only after the reply was taken.
                if (PIPEMODE == PipeTransmissionMode.Message)
                    m_pipe.WaitForPipeDrain();//Added due to add pipe naming version
                // A fresh buffer for each request, passed on to GotRequest as AsyncState.
                byte[] data = new byte[BUFSIZE];
                ar = m_pipe.BeginRead(data, 0, data.Length, GotRequest, data);
                status = PipeStatus.WAITREAD;
            }
            catch (Exception ex)
            {
                Console.Write("OmniServer-WriteDone {0}", ex.Message);
                // the client left: wait for the next one
                m_pipe.Disconnect();
                // Same recovery as in GotRequest: drop the client and wait for the next
                // connection.
                ar = m_pipe.BeginWaitForConnection(ClientConnected, null);
                status = PipeStatus.WAITCONNECTION;
            }
        }

        // If a communication is in pending, cacel it.
        void EndAsyncOperation()
        {
            // Calls the End method that matches the pending operation recorded in status; errors
            // only clear ar.
            try
            {
                if (ar != null)
                {
                    switch (status)
                    {
                        case PipeStatus.WAITCONNECTION:
                            m_pipe.EndWaitForConnection(ar);
                            break;
                        case PipeStatus.WAITREAD:
                            m_pipe.EndRead(ar);
                            break;
                        case PipeStatus.WAITWRITE:
                            m_pipe.EndWrite(ar);
                            break;
                    }

                    ar = null;
                }
            }
            catch (Exception)
            {
                ar = null;
            }
        }

        //************** Interface with OmniPass COM object

        public override string LogonAsyncUser(string UserName, uint Operation)
        {
            // Cancel current AuthASync;
            if (m_tokenid != "")
            {
                // Cancels the previous token's validation before logging on again; the earlier map
                // entry stays in place.
                CancelValidateAsync(m_tokenid);
            }

            string userID, tokenID;
            // userID and tokenID are out values from the OpInterface and are used only when it
            // returns OP_SUCCESS.
            ZendaVo.OmniPass.OpErrorCode eRlt = _opInterface.LogonAsyncUser(UserName, out userID, out tokenID, Operation );
            if (eRlt == ZendaVo.OmniPass.OpErrorCode.OP_SUCCESS)
            {
                // The record is kept only while a client is connected to receive the token.
                if (this.m_pipe != null && this.m_pipe.IsConnected)
                {
                    UserAsyncInfo userAsyncInfo = new UserAsyncInfo();
                    userAsyncInfo.m_UserID = userID;
                    userAsyncInfo.m_ValidationStatus = false;
                    
                    // Dictionary.Add throws when the token is already present; GotRequest then
                    // answers "nothing".
                    m_UserInfoMap.Add(tokenID, userAsyncInfo);

                    this.m_UserID = userID;
                    this.m_tokenid = tokenID;

                    // Reply has the form "userID,tokenID", for example "U7,T1".
                    string response = userID + "," + tokenID;
                    return response;
                }
                else
                {
                    // the pipe is not set up or closed, 
                    // so the authentication may be cancelled
                    _opInterface.CancelValidateAsync(tokenID);
                    // Only the user ID is returned here, with no comma and no token, and no map
                    // entry is made.
                    return userID;
                }

            }
            else
            {
                return "nothing";
            }


        }

        /// <summary>
        /// Replies with the name of the OpInterface error code, such as "OP_SUCCESS", or "nothing"
        /// for an unknown token.
        /// </summary>
        public override string SetActiveToken(string TokenID)
        {
            string ret = "nothing";
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                ZendaVo.OmniPass.OpErrorCode eRet = _opInterface.SetActiveToken(TokenID);

                ret = eRet.ToString();
            }

            return ret;
            
        }

        /// <summary>
        /// The OpInterface is given the stored user ID rather than the token; ret starts as
        /// "nothing", which is the reply if the call leaves it unchanged.
        /// </summary>
        public override string IsPageRemembered(string TokenID, string VaultID)
        {
            string ret = "nothing";
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                _opInterface.IsPageRemembered(m_UserInfoMap[TokenID].m_UserID, VaultID, ref ret);
            }

            return ret;
        }

        /// <summary>
        /// The script is fetched only after the validation callback has reported complete success
        /// for this token; otherwise "nothing" is returned.
        /// </summary>
        public override string GetVaultScript(string TokenID, string VaultID, string FriendlyName)
        {
            string ret = "nothing";
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                UserAsyncInfo userAsyncInfo = m_UserInfoMap[TokenID];
                if (userAsyncInfo == null)
                {
                    return ret;
                }

                if (userAsyncInfo.m_ValidationStatus)
                {
                    _opInterface.GetVaultScript(userAsyncInfo.m_UserID, VaultID, FriendlyName, ref ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Replies with the plugin list the OpInterface writes into ret, or "nothing" for an
        /// unknown token.
        /// </summary>
        public override string GetAvailablePlugins(string TokenID)
        {
            string ret = "nothing";
            if( m_UserInfoMap.ContainsKey(TokenID))
            {
                _opInterface.GetAuthPluginList(TokenID, ref ret); 
            }
            return ret;
        }

        /// <summary>
        /// Starts asynchronous validation for a known token; progress arrives later through
        /// ValidateUserASyncCallBack and is read with GetStatus.
        /// </summary>
        public override bool ValidateUserASync(string TokenID)
        {
            ZendaVo.OmniPass.OpErrorCode eRlt;
            bool ret = false;
                
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                // The stored delegate is passed so the OpInterface can report each validation
                // event back to this server.
                eRlt = _opInterface.ValidateUserASync(TokenID, m_asynccallback);
                if (eRlt == ZendaVo.OmniPass.OpErrorCode.OP_SUCCESS)
                {
                    ret = true;
                }
                else
                {
                    // If ValidateUserASync failed, 
                    // cancel the precvious LogonAsyncUser call.
                    CancelValidateAsync(TokenID);
                }
            }
            return ret;
        }


        /// <summary>
        /// Turns each validation event for a known token into a queued PluginInfo and marks the
        /// token validated on complete success; events for unknown tokens are dropped, and the
        /// error code is always handed back unchanged.
        /// </summary>
        private Int32 ValidateUserASyncCallBack(string TokenID, uint DevID, Int32 ErrorCode, string Msg, string MachedUserId)
        {
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                UserAsyncInfo userAsyncInfo = m_UserInfoMap[TokenID];

                if (userAsyncInfo != null)
                {
                    UserAsyncInfo.PluginInfo pluginInfo = new UserAsyncInfo.PluginInfo();
                    pluginInfo.m_TokenID = TokenID;
                    pluginInfo.m_PluginErrorCode = ErrorCode;
                    pluginInfo.m_PluginMessage = Msg;
                    // The device ID is stored as lowercase hex, for example 255 becomes "ff".
                    pluginInfo.m_PluginOPUID = DevID.ToString("x");

                    // Only complete success sets the flag, and nothing here clears it again;
                    // GetVaultScript depends on it.
                    if (ErrorCode == AUTHSTAT_COMPLETE_SUCCESS)
                    {
                        userAsyncInfo.m_ValidationStatus = true;
                    }

                    // Events queue in arrival order and are handed out one per GetStatus call.
                    userAsyncInfo.m_PluginInfoQueue.Enqueue(pluginInfo);
                }
            }

            return ErrorCode;
        }

        /// <summary>
        /// False for an unknown token or any OpInterface result other than OP_SUCCESS.
        /// </summary>
        public override bool SetSelectedPlugin(string TokenID, string OPUID)
        {
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                 return _opInterface.SetSelectedPlugin(TokenID, OPUID) == ZendaVo.OmniPass.OpErrorCode.OP_SUCCESS;
            }
            return false;
        }

        public override bool SetPluginParam(string TokenID, string OPUID, string Param)
        {
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                return _opInterface.SetPluginParam(TokenID, OPUID, Param) == ZendaVo.OmniPass.OpErrorCode.OP_SUCCESS;
            }
            return false;
        }

        /// <summary>
        /// A known token may give an empty parameter, which GotRequest sends as "nothing".
        /// </summary>
        public override string GetPluginParam(string TokenID, string OPUID)
        {
            string ret = "nothing";
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                string param = "";
                _opInterface.GetPluginParam(TokenID, OPUID, ref param);
                ret = param;
            }
            return ret;
        }

        /// <summary>
        /// Unknown tokens give false without calling the OpInterface; the map entry is kept either
        /// way.
        /// </summary>
        public override bool CancelValidateAsync(string TokenID)
        {
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                ZendaVo.OmniPass.OpErrorCode rlt = _opInterface.CancelValidateAsync(TokenID);

                if (rlt == ZendaVo.OmniPass.OpErrorCode.OP_SUCCESS)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Hands out the oldest queued event as "message:code:opuid", or "nothing" when the token
        /// is unknown or the queue is empty.
        /// </summary>
        public override string GetStatus(string TokenID)
        {
            string ret = "nothing";
            if (m_UserInfoMap.ContainsKey(TokenID))
            {
                UserAsyncInfo userAsyncInfo = m_UserInfoMap[TokenID];
                if (userAsyncInfo != null)
                {
                    if (userAsyncInfo.m_PluginInfoQueue.Count > 0)
                    {
                        UserAsyncInfo.PluginInfo pluginInfo = userAsyncInfo.m_PluginInfoQueue.Dequeue();
                        // Example: message "Done", code 33 and device 255 give "Done:33:ff".
                        ret = pluginInfo.m_PluginMessage + ":" + pluginInfo.m_PluginErrorCode + ":" + pluginInfo.m_PluginOPUID;
                        // A cancelled event removes the token's record, so later calls with that
                        // token answer "nothing" or false.
                        if (pluginInfo.m_PluginErrorCode == AUTHSTAT_OPERATION_CANCELED)
                        {
                            m_UserInfoMap.Remove(TokenID);
                        }
                    }
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Records which asynchronous pipe operation ar belongs to, so EndAsyncOperation can call the
    /// matching End method; NONE means none is recorded.
    /// </summary>
    enum PipeStatus
    {
        NONE = 0,
        WAITCONNECTION,
        WAITREAD,
        WAITWRITE,
    }
} 
