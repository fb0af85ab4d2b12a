/*
 * Each test starts its own pipe server process and connects an OmniClient to it over a named pipe,
 * then checks the reply strings the server sends back for logon, vault lookup, plugin choice,
 * validation, cancel, bad tokens and concurrent calls. Failure or no data comes back as the
 * literal string "nothing", which WaitStatus also uses as its "keep polling" signal. The pipe name
 * comes from a fresh GUID, so tests never share a server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OmniPipeInterface;
using Xunit;

namespace OmniPass.Tests
{
    // The pipe server program (OmniPipeServer.exe) for one pipe, stopped on Dispose.
    sealed class PipeServer : IDisposable
    {
        readonly Process process;

        public PipeServer(string userid)
        {
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmniPipeServer.exe"), userid)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line to standard output, so the constructor
            // returns, and the caller connects, only after that point.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process has ended before Dispose returns.
            process.Kill();
            process.WaitForExit();
        }
    }

    // OmniClient -> named pipe -> OmniServer -> OmniPass engine (stubs/OpInterface, OmniPassEngine.xml).
    public class PipeTests : IDisposable
    {
        // An OmniServer serves one client for its life: each test starts its own.
        readonly PipeServer server;
        readonly OmniClient client = new OmniClient();

        public PipeTests()
        {
            // Format "N" gives 32 hex digits with no hyphens; the server gets them as they are,
            // while the client adds the prefix and upper-cases them.
            string pipe = Guid.NewGuid().ToString("N");
            server = new PipeServer(pipe);
            client.ConnectToServer("OMINPASS_LOCALHOST_" + pipe.ToUpper());
            Assert.True(client.Connected());
        }

        public void Dispose()
        {
            server.Dispose();
        }

        string Logon()
        {
            // The reply is "userid,token", so index 1 is the 32-character token.
            return client.LogonAsyncUser("alice", 2).Split(',')[1];
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart (about 5 seconds), and returns the first status other
        /// than "nothing", or "nothing" if none arrives; it is internal static so WebServiceTests
        /// can reuse it.
        /// </summary>
        internal static string WaitStatus(Func<string> getStatus)
        {
            for (int i = 0; i < 50; i++)
            {
                string status = getStatus();
                if (status != "nothing")
                {
                    return status;
                }
                Thread.Sleep(100);
            }
            return "nothing";
        }

        [Fact]
        public void LogonGivesUserIdAndTokenAndRefusesUnknownUser()
        {
            string[] reply = client.LogonAsyncUser("alice", 2).Split(',');
            Assert.Equal("S-1-5-21-1001", reply[0]);
            Assert.Equal(32, reply[1].Length);
            Assert.Equal("OP_SUCCESS", client.SetActiveToken(reply[1]));
            // A user the engine does not know gets "nothing" instead of a "userid,token" pair.
            Assert.Equal("nothing", client.LogonAsyncUser("mallory", 2));
        }

        [Fact]
        public void VaultsNeedTheTokenAndTheScriptNeedsValidation()
        {
            string token = Logon();
            Assert.Equal("alice@example.com+alice.work@example.com", client.IsPageRemembered(token, "www.example.com"));
            // Before validation the vault script stays closed, even with a valid token.
            Assert.Equal("nothing", client.GetVaultScript(token, "www.example.com", "alice@example.com"));
        }

        [Fact]
        public void PluginsAreListedSelectedAndKeepTheirParameter()
        {
            string token = Logon();
            // Plugins come back comma-separated, each as "id:name:message".
            Assert.Equal("1a:Password:Enter your Windows password,2b:Fingerprint:Swipe a finger on the sensor", client.GetAvailablePlugins(token));
            Assert.True(client.SetSelectedPlugin(token, "2b"));
            client.SetPluginParam(token, "2b", "alice-left-index");
            Assert.Equal("alice-left-index", client.GetPluginParam(token, "2b"));
        }

        [Fact]
        public void ValidationReportsThroughGetStatusAndOpensTheVaultScript()
        {
            string token = Logon();
            client.SetSelectedPlugin(token, "1a");
            client.SetPluginParam(token, "1a", "alice-pass");
            client.ValidateUserASync(token);
            // Status has the form "message:code:plugin".
            Assert.Equal("Authentication succeeded:33:1a", WaitStatus(() => client.GetStatus(token)));
            Assert.Equal("document.getElementById('user').value='alice@example.com';", client.GetVaultScript(token, "www.example.com", "alice@example.com"));
            client.LogonAsyncUser("bob", 2);    // alice's token still opens alice's vault, not bob's
            Assert.Equal("document.getElementById('user').value='alice@example.com';", client.GetVaultScript(token, "www.example.com", "alice@example.com"));
        }

        [Fact]
        public void FailedValidationKeepsTheVaultScriptClosed()
        {
            string token = Logon();
            // No plugin is selected here, yet the status below still names 1a.
            client.SetPluginParam(token, "1a", "wrong");
            client.ValidateUserASync(token);
            Assert.Equal("Authentication failed:34:1a", WaitStatus(() => client.GetStatus(token)));
            Assert.Equal("nothing", client.GetVaultScript(token, "www.example.com", "alice@example.com"));
        }

        [Fact]
        public void CancelIsReportedOnceAndEndsTheToken()
        {
            string token = Logon();
            client.ValidateUserASync(token);
            client.CancelValidateAsync(token);
            // The cancel status is delivered once; the next poll gets "nothing", and the token is
            // no longer accepted.
            Assert.Equal("Operation canceled:6:1a", client.GetStatus(token));
            Assert.Equal("nothing", client.GetStatus(token));
            Assert.Equal("nothing", client.IsPageRemembered(token, "www.example.com"));
        }

        [Fact]
        public void BadTokenGetsNothing()
        {
            // A real session exists, so the refusals below come from the bad token itself and not
            // from having no session at all.
            Logon();
            Assert.Equal("nothing", client.SetActiveToken("bad"));
            Assert.Equal("nothing", client.IsPageRemembered("bad", "www.example.com"));
            Assert.Equal("nothing", client.GetAvailablePlugins("bad"));
            Assert.Equal("nothing", client.GetPluginParam("bad", "1a"));
            Assert.Equal("nothing", client.GetStatus("bad"));
            Assert.False(client.ValidateUserASync("bad"));
        }

        [Fact]
        public void ServerAnswersAFailingCommandAndTakesTheClientBackAfterAReconnect()
        {
            // The command carries one argument only; the test just requires the call to return
            // within 5 seconds instead of hanging.
            Assert.True(Task.Run(() => client.SendRequestToServer("LogonAsyncUser;alice")).Wait(5000));
            client.ReConnectToServer();
            // After ReConnectToServer the same client can log on again.
            Assert.True(Task.Run(() => Logon()).Wait(5000));
        }

        [Fact]
        public void ConcurrentCallersEachGetTheirOwnAnswer()
        {
            string token = Logon();
            // Two threads share one client for 300 calls each, and each reply is checked for its
            // own prefix, so a swapped answer would fail.
            Task<bool> plugins = Task.Run(() => Enumerable.Range(0, 300).All(i => client.GetAvailablePlugins(token).StartsWith("1a:")));
            Assert.True(Enumerable.Range(0, 300).All(i => client.IsPageRemembered(token, "www.example.com").StartsWith("alice@")));
            Assert.True(plugins.Result);
        }
    }
}
