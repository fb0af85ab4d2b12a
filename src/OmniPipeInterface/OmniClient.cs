/*
 * Sends text requests to a named-pipe server on the local machine and waits for one text reply to
 * each. ConnectToServer opens the pipe in message mode. SendRequestToServer then drives one
 * exchange: it starts an asynchronous write, WriteDone chains an asynchronous read, and
 * GotResponse stores the decoded reply and signals an AutoResetEvent that the requesting thread
 * waits on. The requester and these callbacks share the pending IAsyncResult and a PipeStatus
 * value, so CloseConnection can finish whichever operation is still outstanding. Each OmniBase
 * override joins a command name and its fields into one request and returns the reply, or compares
 * it with "True".
 */
using System;							// AppDomain.CurrentDomain.ProcessExit
using System.IO;						// File.Exists()
using System.Reflection;				// Assembly
using System.Text;						// Encoding,StringBuilder
using System.Threading;					// Thread
using System.IO.Pipes;					// Pipe Stream


namespace OmniPipeInterface
{
    /// <summary>
    /// Command surface implemented by OmniClient; each call is one request and one reply over the
    /// pipe.
    /// </summary>
    public abstract class OmniBase
     {
	          /// <summary>
	          /// Size in bytes of the buffer WriteDone allocates for a reply; GotResponse decodes
	          /// only what a single read returns, at most 81920 bytes.
	          /// </summary>
	          public const int BUFSIZE = 81920;
			  public abstract string LogonAsyncUser(string UserName, uint Operation);

			  public abstract string IsPageRemembered(string TokenID, string VaultID);
			  public abstract string GetVaultScript(string TokenID, string VaultID, string FriendlyName);
			  public abstract string GetAvailablePlugins(string TokenID);
			  public abstract bool ValidateUserASync(string TokenID);
			  public abstract bool SetSelectedPlugin( string TokenID,  string OPUID);
			  public abstract bool SetPluginParam( string TokenID, string OPUID,  string Param);
			  public abstract string GetPluginParam( string TokenID,  string OPUID);

			  public abstract bool CancelValidateAsync( string TokenID);

			  public abstract string GetStatus( string TokenID);
			  public abstract string SetActiveToken( string TokenID);
		
	}

	
    public class OmniClient : OmniBase
    {
        /// <summary>
        /// Null until ConnectToServer succeeds and again after CloseConnection; Connected() checks
        /// both null and IsConnected.
        /// </summary>
        private NamedPipeClientStream m_pipe;
        /// <summary>
        /// Result of the outstanding BeginWrite or BeginRead, paired with status so
        /// EndAsyncOperation knows which End method to call; cleared once the operation is ended.
        /// </summary>
        private IAsyncResult ar;
        private PipeStatus status;
        /// <summary>
        /// Created on the first connect and reused across reconnects; a callback or an error path
        /// sets it to release the thread blocked in SendRequestToServer.
        /// </summary>
        private AutoResetEvent m_RequestCompleteEvent;
        /// <summary>
        /// Written by GotResponse on the callback thread and read by the requester after the event
        /// is signalled; reset to empty at the start of each request.
        /// </summary>
        private string m_result;
        /// <summary>
        /// Kept so ReConnectToServer can reopen the same pipe.
        /// </summary>
        private string m_PipeServerName;

        public OmniClient()
        {
        }

        /// <summary>
        /// Connects to the pipe named serverName on the local machine unless already connected;
        /// Connect() without a timeout blocks until the server accepts. Failures are only written
        /// to the console, so callers learn of them through Connected().
        /// </summary>
        public void ConnectToServer(string serverName)
        {
            try
            {
                if (Connected() == true)
                    return;

                m_PipeServerName = serverName;
                           
                m_pipe = new NamedPipeClientStream(".", serverName, PipeDirection.InOut,
                                            PipeOptions.WriteThrough | PipeOptions.Asynchronous);
                m_pipe.Connect();
                // Message read mode can only be set on a connected pipe, so it follows Connect().
                m_pipe.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;

                if (m_RequestCompleteEvent == null)
                {
                    m_RequestCompleteEvent = new AutoResetEvent(false);
                }
            }
            catch (Exception e)
            {
                Console.Write("OmniClient-ConnectToServer {0}", e.Message);
            }
        }

        /// <summary>
        /// Closes the current pipe, finishing any pending operation, then connects again under the
        /// stored name.
        /// </summary>
        public void ReConnectToServer()
        {
            try
            {

                CloseConnection();

                ConnectToServer(m_PipeServerName);
            }
            catch (Exception e)
            {
                Console.Write("OmniClient-ConnectToServer {0}", e.Message);
            }
        }

        public bool Connected()
        {
            return m_pipe != null && m_pipe.IsConnected;
        }

        /// <summary>
        /// Does nothing unless both the pipe and the event exist. Set wakes a thread waiting on a
        /// request; the immediate Reset clears the signal when no thread was waiting, so the next
        /// request does not return before its reply.
        /// </summary>
        private void CloseConnection()
        {
            if (m_pipe != null && m_RequestCompleteEvent != null)
            {
                m_RequestCompleteEvent.Set();
                m_RequestCompleteEvent.Reset();

                EndAsyncOperation();

                m_pipe.Close();
                m_pipe.Dispose();
                m_pipe = null;
                ar = null;
                status = PipeStatus.NONE;
            }
        }

        /// <summary>
        /// Ends the pending operation of the kind recorded in status; ar is cleared even when the
        /// End call throws, so the same operation is not ended twice.
        /// </summary>
        private void EndAsyncOperation()
        {
            try
            {
                if (ar != null)
                {
                    switch (status)
                    {
                        case  PipeStatus.WAITREAD:
                           m_pipe.EndRead(ar);
                           break;

                        case PipeStatus.WAITWRITE:
                            m_pipe.EndWrite(ar);
                            break;
                    }

                    ar = null;
                }
            }
            catch (Exception e)
            {
                ar = null;
                Console.Write("OmniClient-EndAsyncOperation {0}", e.Message);
            }
        }

        /// <summary>
        /// Serialises requests with a lock on this instance, since the fields hold only one
        /// exchange at a time. Returns an empty string when not connected or when the write fails,
        /// otherwise whatever GotResponse stored before signalling.
        /// </summary>
        public string SendRequestToServer(string request)
        {
            lock (this)
            {
                m_result = "";

                if (Connected() != true)
                {
                    return m_result;
                }

                try
                {
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(request);
                    // WriteDone continues the exchange on a callback thread; this thread only
                    // waits.
                    ar = m_pipe.BeginWrite(buffer, 0, buffer.Length, new AsyncCallback(WriteDone), null);
                    status = PipeStatus.WAITWRITE;
                }
                catch (Exception e)
                {
                    Console.Write("OmniClient-SendRequestToServer {0}", e.Message);
                    // Signalled here because no callback runs after BeginWrite throws, and the
                    // finally block would otherwise wait forever.
                    m_RequestCompleteEvent.Set();   //notify wait
                    EndAsyncOperation();
                }
                finally
                {
                    // Blocks until GotResponse, a failing callback or CloseConnection signals the
                    // event.
                    m_RequestCompleteEvent.WaitOne();
                }
                return m_result;
            }
            
           
        }

        /// <summary>
        /// Completes the write and starts reading the reply, passing the buffer as state so
        /// GotResponse can decode it; on failure it signals the requester, which then returns the
        /// empty result.
        /// </summary>
        private void WriteDone(IAsyncResult result)
        {
            try
            {
                m_pipe.EndWrite(result);
                ar = null;
                byte[] buffer = new byte[BUFSIZE];
                ar = m_pipe.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(GotResponse), buffer);
                status = PipeStatus.WAITREAD;
             }
            catch (Exception e)
            {
                Console.Write("OmniClient-WriteDone {0}", e.Message);
                EndAsyncOperation();
                m_RequestCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Decodes the bytes read as UTF-8 into m_result, so a read of zero bytes gives an empty
        /// result; the finally block signals the requester whether or not this succeeded.
        /// </summary>
        private void GotResponse(IAsyncResult result)
        {
            try
            {
                int bytes = m_pipe.EndRead(result);
                ar = null;
                byte[] buffer = (byte[])result.AsyncState;
                m_result = System.Text.Encoding.UTF8.GetString(buffer, 0, bytes);
               
                Console.WriteLine("Server response: " + System.Text.Encoding.UTF8.GetString(buffer, 0, bytes));
            }
            catch (Exception e)
            {
                Console.Write("OmniClient-GotResponse {0}", e.Message);
                EndAsyncOperation();
            }
            finally
            {
                m_RequestCompleteEvent.Set();
            }
        }

        /// <summary>
        /// The request joins the command name and its fields with semicolons; UserName "ann" and
        /// Operation 2 give "LogonAsyncUser;ann;2".
        /// </summary>
        public override string LogonAsyncUser(string UserName, uint Operation)
        {	
			string request = "LogonAsyncUser;" + UserName + ";" + Operation.ToString();

			return SendRequestToServer( request);
        }

		public override string SetActiveToken( string TokenID)
		{
			string request = "SetActiveToken;" + TokenID;
			return SendRequestToServer( request);
		}

		public override string IsPageRemembered( string TokenID, string VaultID)
		{
			string request = "IsPageRemembered;" + TokenID + ";" + VaultID;
			return SendRequestToServer( request);
		}

		public override string GetVaultScript( string TokenID, string VaultID, string FriendlyName)
		{
			string request = "GetVaultScript;" + TokenID + ";" + VaultID + ";" + FriendlyName;
			return SendRequestToServer( request);
		}

		public override string GetAvailablePlugins( string TokenID)
		{
			string request = "GetAvailablePlugins;" + TokenID;
			return SendRequestToServer( request);
		}

		/// <summary>
		/// Only the exact reply "True" gives true; an empty reply from a failed or disconnected
		/// exchange gives false.
		/// </summary>
		public override bool  ValidateUserASync( string TokenID)		 
		{
			string request = "ValidateUserASync;" + TokenID;
			return SendRequestToServer( request) == "True";
		}

		public override bool  SetSelectedPlugin( string TokenID,  string OPUID)		
		{
			string request = "SetSelectedPlugin;" + TokenID + ";" + OPUID;
			return SendRequestToServer( request) == "True";
		}

		public override bool  SetPluginParam( string TokenID, string OPUID,  string Param)	 
		{
			string request = "SetPluginParam:" + TokenID + ":" + OPUID + ":" + Param;
			return SendRequestToServer( request) == "True";
		}
		
		public override string GetPluginParam( string TokenID,  string OPUID)
		{
			string request = "GetPluginParam;" + TokenID + ";" + OPUID;
			return SendRequestToServer( request);
		}

		public override bool  CancelValidateAsync( string TokenID)
		{
			string request = "CancelValidateAsync;" + TokenID;
			return SendRequestToServer( request) == "True";
		}

		public override string GetStatus( string TokenID)
		{
			string request = "GetStatus;" + TokenID;
			return SendRequestToServer( request);
		}
    }
    /// <summary>
    /// Records which asynchronous operation ar belongs to; CloseConnection resets it to NONE.
    /// </summary>
    enum PipeStatus
    {
        NONE = 0,
        WAITCONNECTION = 1,
        WAITREAD = 2,
        WAITWRITE = 3
    };
}
