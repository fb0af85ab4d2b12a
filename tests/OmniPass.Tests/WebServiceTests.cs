/*
 * Calls OmniWebServiceAPI directly against a pipe server for alice that is started and registered
 * once for the whole class. The API turns the pipe's reply strings into JSON strings, object
 * lists, booleans or null, and these tests check each mapping, including the empty or null answers
 * for an unknown user or token. The last test hosts the REST service over HTTPS on port 7779 with
 * its own pipe server for bob and calls the routes through HttpWebRequest.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;
using ZendaVo.OmniPass.OmniWebService;

namespace OmniPass.Tests
{
    // OmniWebServiceAPI -> OmniClient -> OmniServer of alice's pipe, registered once for the class.
    public class WebServiceTests : IClassFixture<WebServiceTests.AliceApi>
    {
        public sealed class AliceApi : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so this server is already
            /// running when RegisterPipe ties "alice" to the same id.
            /// </summary>
            readonly PipeServer server = new PipeServer("S-1-5-21-1001");
            public readonly OmniWebServiceAPI Api = new OmniWebServiceAPI();

            public AliceApi()
            {
                Api.RegisterPipe("alice", "S-1-5-21-1001");
            }

            public void Dispose()
            {
                server.Dispose();
            }
        }

        readonly OmniWebServiceAPI api;

        public WebServiceTests(AliceApi fixture)
        {
            api = fixture.Api;
        }

        string Logon()
        {
            string json = api.LogonUser("alice");
            Assert.StartsWith("{\"TokenID\":\"", json);
            // The prefix {"TokenID":" is 12 characters, so the 32-character token starts at index
            // 12.
            return json.Substring(12, 32);
        }

        [Fact]
        public void LogonOfRegisteredUserGivesTokenAndOthersGetEmpty()
        {
            Logon();
            // An unregistered user gets an empty string, where the pipe itself answers "nothing".
            Assert.Equal("", api.LogonUser("bob"));
        }

        [Fact]
        public void VaultsAreListedByFriendlyName()
        {
            string token = Logon();
            Assert.Equal(new[] { "alice@example.com", "alice.work@example.com" }, api.IsPageRemembered(token, "www.example.com").ConvertAll(v => v.FriendlyName));
            // The pipe's "nothing" is passed through unchanged while the vault is still closed.
            Assert.Equal("nothing", api.GetVaultScript(token, "www.example.com", "alice@example.com"));
        }

        [Fact]
        public void PluginsAndTheirParameterRoundTrip()
        {
            string token = Logon();
            // Index 1 is the second plugin listed, 2b.
            PluginInfo plugin = api.GetAvailablePlugins(token)[1];
            Assert.Equal(new[] { "2b", "Fingerprint", "Swipe a finger on the sensor" }, new[] { plugin.PluginOPUID, plugin.PluginName, plugin.PluginInitMsg });
            Assert.True(api.SetSelectedPlugin(token, "2b"));
            // An id that is not among the plugins is refused with false.
            Assert.False(api.SetSelectedPlugin(token, "zz"));
            Assert.True(api.SetPluginParam(token, "2b", "alice-left-index"));
            Assert.Equal("{\"PluginOPUID\":\"2b\",\"Param\":\"alice-left-index\"}", api.GetPluginParam(token, "2b"));
        }

        [Fact]
        public void ValidationStatusIsSplitIntoMessageCodeAndPlugin()
        {
            string token = Logon();
            api.SetPluginParam(token, "1a", "alice-pass");
            Assert.True(api.ValidateUserASync(token));
            StatusInfo status = null;
            // The lambda stores each poll in status and maps null to "nothing" so WaitStatus keeps
            // polling; if nothing arrives in time, status is still null at the next line.
            PipeTests.WaitStatus(() => (status = api.GetStatus(token)) == null ? "nothing" : status.Message);
            // The pipe's "message:code:plugin" string arrives split into three fields, with the
            // code as a number.
            Assert.Equal(new object[] { "Authentication succeeded", 33, "1a" }, new object[] { status.Message, status.ErrorCode, status.PluginOPUID });
            Assert.Equal("document.getElementById('user').value='alice@example.com';", api.GetVaultScript(token, "www.example.com", "alice@example.com"));
        }

        [Fact]
        public void CancelIsReportedAsCanceled()
        {
            string token = Logon();
            api.ValidateUserASync(token);
            Assert.True(api.CancelValidateAsync(token));
            // 6 is the same cancel code the pipe reports as "Operation canceled:6:1a".
            Assert.Equal(6, api.GetStatus(token).ErrorCode);
        }

        [Fact]
        public void UnknownTokenGetsNullAndFalse()
        {
            Assert.Null(api.IsPageRemembered("bad", "www.example.com"));
            Assert.Null(api.GetAvailablePlugins("bad"));
            Assert.Null(api.GetStatus("bad"));
            Assert.False(api.ValidateUserASync("bad"));
            // This method answers an unknown token with an empty string, where the methods above
            // give null.
            Assert.Equal("", api.GetPluginParam("bad", "1a"));
        }

        // The hosted service: certificates installed, SSL bound by netsh (stubs/netsh, found on PATH),
        // the REST routes served over HTTPS on port 7779, for bob's pipe.
        [Fact]
        public void HostServesTheRoutesOverHttps()
        {
            // A separate server for bob's id, so this test does not touch the fixture's alice
            // pipe.
            PipeServer server = new PipeServer("S-1-5-21-1002");
            Assembly asm = typeof(OmniWebServiceHelper).Assembly;
            ResourceManager resources = new ResourceManager("ZendaVo.OmniPass.OmniWebService.Properties.Resources", asm);
            OmniWebServiceHelper helper = new OmniWebServiceHelper(false, resources, asm);
            // Makes HttpWebRequest accept whatever certificate the local host presents; the
            // setting is process-wide and stays in place after the test.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            helper.Start();
            try
            {
                // The route wraps the API's empty-string result as JSON, hence the quoted empty
                // string.
                Assert.Equal("\"\"", Get("RegisterPipe?uname=bob&uid=S-1-5-21-1002"));
                // The pattern skips five characters after TokenID and captures the 32 lowercase
                // hex digits that follow.
                string token = Regex.Match(Get("LogonUser?uname=bob"), "TokenID.{5}([0-9a-f]{32})").Groups[1].Value;
                Assert.Equal("[{\"FriendlyName\":\"bob\"}]", Get("IsPageRemembered?tokenid=" + token + "&vid=mail.example.org"));
                Assert.Contains("\"PluginOPUID\":\"1a\"", Get("GetAvailablePlugins?tokenid=" + token));
                // A second host on the same port fails to open, and says so.
                Assert.ThrowsAny<Exception>(() => new OmniWebServiceHelper(false, resources, asm).Start());
                // The failed second start leaves the first host still serving.
                Assert.Equal("[{\"FriendlyName\":\"bob\"}]", Get("IsPageRemembered?tokenid=" + token + "&vid=mail.example.org"));
            }
            finally
            {
                helper.Stop();
                server.Dispose();
            }
        }

        static string Get(string route)
        {
            // Every route goes to the fixed host, port and service path.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://localhost:7779/OmniWebServiceAPI/" + route);
            request.KeepAlive = false;  // an open connection holds up the host's Close
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
