// Stand-in for FiddlerCore, the HTTP proxy engine that OmniProxy's FiddlerHelper wraps, which no
// registry here serves. It holds only what FiddlerHelper calls: a plain HTTP proxy on the loopback
// address that takes one request a connection, raises BeforeRequest, forwards the request to its
// server (as HTTP/1.0, so that the answer comes whole and unchunked) unless a handler answered it,
// raises BeforeResponse on the buffered answer, and writes it back. HTTPS (CONNECT) is not served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Fiddler
{
    public delegate void SessionStateHandler(Session oSession);

    public static class FiddlerApplication
    {
        public static event SessionStateHandler BeforeRequest;
        public static event SessionStateHandler BeforeResponse;

        static TcpListener s_listener;

        /// <summary>
        /// This stub ignores both flags, so it never registers itself as the system proxy and never
        /// decrypts HTTPS; FiddlerCore acts on both of them.
        /// </summary>
        public static void Startup(int iListenPort, bool bRegisterAsSystemProxy, bool bDecryptSSL)
        {
            s_listener = new TcpListener(IPAddress.Loopback, iListenPort);
            s_listener.Start();
            s_listener.BeginAcceptTcpClient(Accept, s_listener);
        }

        public static void Shutdown()
        {
            if (s_listener != null)
            {
                s_listener.Stop();
                s_listener = null;
            }
        }

        static void Accept(IAsyncResult ar)
        {
            TcpListener listener = (TcpListener)ar.AsyncState;
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(ar);
                listener.BeginAcceptTcpClient(Accept, listener);
            }
            catch (Exception)
            {
                return;     // Shutdown
            }
            using (client)
            {
                try
                {
                    // When a server cannot be reached, the exception ends up here and the client's
                    // connection is closed with no answer; FiddlerCore instead answers the client
                    // with an error response such as 502.
                    Handle(client.GetStream());
                }
                catch (Exception)
                {
                }
            }
        }

        static void Handle(NetworkStream stream)
        {
            List<string> head = ReadHead(stream);
            string[] requestLine = head[0].Split(' ');
            Session oS = new Session(requestLine[0], requestLine[1], head.Skip(1).Select(Header).ToList());
            string length = oS.RequestHeader("Content-Length");
            oS.requestBodyBytes = new BinaryReader(stream).ReadBytes(length == null ? 0 : int.Parse(length));

            if (BeforeRequest != null)
            {
                BeforeRequest(oS);
            }
            if (!oS.bypassServer)
            {
                Forward(oS);
            }
            if (BeforeResponse != null)
            {
                BeforeResponse(oS);
            }

            StringBuilder answer = new StringBuilder("HTTP/1.1 " + oS.oResponse.Status + "\r\n");
            foreach (KeyValuePair<string, string> header in oS.oResponse.Headers.Where(h => !IsFramingHeader(h.Key)))
            {
                answer.Append(header.Key + ": " + header.Value + "\r\n");
            }
            answer.Append("Content-Length: " + oS.responseBodyBytes.Length + "\r\nConnection: close\r\n\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(oS.responseBodyBytes, 0, oS.responseBodyBytes.Length);
        }

        static void Forward(Session oS)
        {
            Uri uri = new Uri(oS.fullUrl);
            using (TcpClient server = new TcpClient(uri.Host, uri.Port))
            {
                NetworkStream stream = server.GetStream();
                StringBuilder request = new StringBuilder(oS.method + " " + uri.PathAndQuery + " HTTP/1.0\r\n");
                // This stub drops Accept-Encoding, so the server sends an uncompressed body that
                // the text replacement can work on; FiddlerCore forwards the request headers as
                // the client sent them.
                foreach (KeyValuePair<string, string> header in oS.requestHeaders.Where(h => !IsFramingHeader(h.Key) && !string.Equals(h.Key, "Accept-Encoding", StringComparison.OrdinalIgnoreCase)))
                {
                    request.Append(header.Key + ": " + header.Value + "\r\n");
                }
                request.Append("Content-Length: " + oS.requestBodyBytes.Length + "\r\nConnection: close\r\n\r\n");
                byte[] bytes = Encoding.UTF8.GetBytes(request.ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(oS.requestBodyBytes, 0, oS.requestBodyBytes.Length);

                List<string> head = ReadHead(stream);
                oS.oResponse.Status = head[0].Substring(head[0].IndexOf(' ') + 1);
                oS.oResponse.Headers = head.Skip(1).Select(Header).ToList();
                MemoryStream body = new MemoryStream();
                stream.CopyTo(body);
                oS.responseBodyBytes = body.ToArray();
            }
        }

        // Headers about one hop's framing, which the proxy writes itself.
        static readonly HashSet<string> s_framingHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Content-Length", "Connection", "Proxy-Connection", "Transfer-Encoding", "Keep-Alive"
        };

        static bool IsFramingHeader(string name)
        {
            return s_framingHeaders.Contains(name);
        }

        // The start line and header lines of a message, up to the blank line.
        static List<string> ReadHead(Stream stream)
        {
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    if (line.Length == 0)
                    {
                        break;
                    }
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            if (lines.Count == 0)
            {
                throw new IOException("no HTTP message");
            }
            return lines;
        }

        static KeyValuePair<string, string> Header(string line)
        {
            int colon = line.IndexOf(':');
            return new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
        }
    }

    public class Session
    {
        internal readonly string method;
        internal readonly List<KeyValuePair<string, string>> requestHeaders;
        internal byte[] requestBodyBytes;
        internal bool bypassServer;

        public readonly ServerChatter oResponse = new ServerChatter();
        public byte[] responseBodyBytes = new byte[0];

        internal Session(string method, string url, List<KeyValuePair<string, string>> headers)
        {
            this.method = method;
            requestHeaders = headers;
            // A request sent to the proxy itself names its path only.
            fullUrl = url.StartsWith("/") ? "http://" + RequestHeader("Host") + url : url;
        }

        public string fullUrl { get; private set; }

        public string PathAndQuery
        {
            get { return new Uri(fullUrl).PathAndQuery; }
        }

        internal string RequestHeader(string name)
        {
            return ServerChatter.Find(requestHeaders, name);
        }

        // Answers the request here: an empty 200 response, and the server is not asked.
        public void utilCreateResponseAndBypassServer()
        {
            bypassServer = true;
            oResponse.Status = "200 OK";
            oResponse.Headers.Clear();
            responseBodyBytes = new byte[0];
        }

        public bool utilReplaceOnceInResponse(string sSearchFor, string sReplaceWith, bool bCaseSensitive)
        {
            string body = Encoding.UTF8.GetString(responseBodyBytes);
            int index = body.IndexOf(sSearchFor, bCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }
            responseBodyBytes = Encoding.UTF8.GetBytes(body.Substring(0, index) + sReplaceWith + body.Substring(index + sSearchFor.Length));
            return true;
        }
    }

    public class ServerChatter
    {
        internal string Status;
        internal List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public string this[string sHeader]
        {
            get
            {
                return Find(Headers, sHeader);
            }
            set
            {
                Headers.RemoveAll(h => string.Equals(h.Key, sHeader, StringComparison.OrdinalIgnoreCase));
                Headers.Add(new KeyValuePair<string, string>(sHeader, value));
            }
        }

        // A header's value, its name in any letter case; null where it is missing.
        internal static string Find(List<KeyValuePair<string, string>> headers, string name)
        {
            return headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
        }
    }
}
