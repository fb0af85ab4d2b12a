/*
 * Runs the FiddlerHelper proxy on FiddlerHelper.ProxyPort in front of a local HttpListener site
 * and sends raw HTTP requests through it. The tests check that the proxy injects a stylesheet and
 * a script into HTML pages, answers /omnipass/ paths itself, logs each URL and runs a console
 * process while it is up. A second test checks that the OmniProxyFrm form drops log lines while
 * hidden and stops the proxy when it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;
using ZendaVo.OmniPass.OmniProxy;

namespace OmniPass.Tests
{
    public class ProxyTests
    {
        const string Page = "<html><head><title>page</title></head><body>hello</body></html>";

        // A request as a browser sends it to its proxy.
        static string ThroughProxy(string url)
        {
            using (TcpClient proxy = new TcpClient("127.0.0.1", FiddlerHelper.ProxyPort))
            {
                // The request line carries the absolute URL, the form a client uses toward a
                // proxy, and Host is taken from the URL's authority (host and port).
                byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\n\r\n");
                proxy.GetStream().Write(request, 0, request.Length);
                // ReadToEnd reads until the proxy closes the connection, so the result holds the
                // status line, headers and body.
                return new StreamReader(proxy.GetStream()).ReadToEnd();
            }
        }

        static Process ConsoleProcess()
        {
            // Reads the private static field by reflection; it is static, so GetValue takes null.
            return (Process)typeof(OmniProxyFrm).GetField("_clientProcess", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void ProxyInjectsAndServesResourcesLogsAndRunsTheConsole()
        {
            HttpListener site = new HttpListener();
            site.Prefixes.Add("http://127.0.0.1:8766/");
            site.Start();
            // Only one context is accepted, so the site answers a single request; the omnipass_js
            // reply below must come from the proxy.
            site.BeginGetContext(ar =>
            {
                HttpListenerContext context = site.EndGetContext(ar);
                byte[] body = Encoding.UTF8.GetBytes(Page);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            List<string> log = new List<string>();
            FiddlerHelper helper = new FiddlerHelper(line => { lock (log) log.Add(line); });
            helper.Start();
            Process console = ConsoleProcess();
            // The id is kept so the process can still be looked up after Stop.
            int consoleId = console.Id;
            try
            {
                string page = ThroughProxy("http://127.0.0.1:8766/page.html");
                Assert.Contains("<title>page</title><link rel=\"stylesheet\" type=\"text/css\" href=\"/omnipass/omnipass_css\" />", page);
                Assert.Contains("<script type=\"text/javascript\" src=\"/omnipass/contentscript_js\"></script></head><body>hello</body>", page);

                string script = ThroughProxy("http://127.0.0.1:8766/omnipass/omnipass_js");
                Assert.Contains("Content-Type: application/javascript", script);
                // The body follows the blank line that ends the headers.
                Assert.EndsWith("\r\n\r\n/* placeholder: the text of omnipass_js is not in this repository */", script);

                Assert.Equal(new[] { "http://127.0.0.1:8766/page.html", "http://127.0.0.1:8766/omnipass/omnipass_js" }, log);
                Assert.False(console.HasExited);
            }
            finally
            {
                helper.Stop();
                site.Close();
            }
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(consoleId));     // exited, and Stop disposed it
            // After Stop nothing accepts connections on the proxy port.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", FiddlerHelper.ProxyPort));
        }

        [Fact]
        public void LogIsDroppedWhileHiddenAndClosingStopsTheProxy()
        {
            OmniProxyFrm form = new OmniProxyFrm();
            // Nothing is shown yet, so this line is dropped, as the assertion below confirms.
            form.ShowLog("while hidden");
            form.HideWindow(false);     // shown: its Load starts the proxy
            form.ShowLog("shown");
            // Each logged line is followed by a newline.
            Assert.Equal("shown\n", form.Controls[0].Text);
            // The connection succeeds only because showing the form started the proxy.
            new TcpClient("127.0.0.1", FiddlerHelper.ProxyPort).Close();
            form.Close();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", FiddlerHelper.ProxyPort));
        }
    }
}
