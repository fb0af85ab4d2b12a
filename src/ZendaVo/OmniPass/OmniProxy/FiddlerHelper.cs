/*
 * Serves the OmniPass scripts, styles and images from this assembly's resources through hooks on
 * the proxy's request and response events, and adds the tags that load them to the pages going
 * through the proxy. A request whose path starts with /omnipass/ and names a known resource is
 * answered here and never reaches its server. Any response with a text/html type gets the
 * stylesheet and two script tags inserted before its first </head>. Those tags point back at
 * /omnipass/ paths, so the browser's requests for them come back through BeforeRequest and are
 * answered from resources. Start subscribes both handlers, opens the proxy on port 8877 and then
 * calls OmniProxyFrm.Start, and Stop undoes these steps in the same order.
 */
using System;
using System.Globalization;
using System.Text;
using Fiddler;

namespace ZendaVo.OmniPass.OmniProxy
{
    /// <summary>
    /// Runs the local HTTP proxy that puts the OmniPass scripts and styles into the pages passing
    /// through it and serves them, with the images, by their resource names under /omnipass/;
    /// and the web service console beside it.
    /// </summary>
    public class FiddlerHelper
    {
        public delegate void ShowLogFn(string log);

        public const int ProxyPort = 8877;
        private const string ResourcePath = "/omnipass/";
        private const string PageResources = "<link rel=\"stylesheet\" type=\"text/css\" href=\"/omnipass/omnipass_css\" />" +
                                             "<script type=\"text/javascript\" src=\"/omnipass/omnipass_js\"></script>" +
                                             "<script type=\"text/javascript\" src=\"/omnipass/contentscript_js\"></script>";

        private ShowLogFn _showLog;
        private bool _started;

        public FiddlerHelper(ShowLogFn showLog)
        {
            _showLog = showLog;
        }

        public void Start()
        {
            // The form's Load comes again each time Mono recreates its window.
            if (_started)
            {
                return;
            }
            // The flag is set before subscribing, so a repeated Start cannot add the handlers
            // twice or open the port again; Stop clears it so that Start can run again later.
            _started = true;
            FiddlerApplication.BeforeRequest += BeforeRequest;
            FiddlerApplication.BeforeResponse += BeforeResponse;
            FiddlerApplication.Startup(ProxyPort, false, false);
            OmniProxyFrm.Start();
        }

        public void Stop()
        {
            _started = false;
            FiddlerApplication.BeforeRequest -= BeforeRequest;
            FiddlerApplication.BeforeResponse -= BeforeResponse;
            FiddlerApplication.Shutdown();
            OmniProxyFrm.Stop();
        }

        private void BeforeRequest(Session oS)
        {
            _showLog(oS.fullUrl);
            if (!oS.PathAndQuery.StartsWith(ResourcePath))
            {
                return;
            }
            // For example, /omnipass/omnipass_js gives the name omnipass_js. A query string stays
            // in the name, so that path matches no resource and goes on to the server.
            string name = oS.PathAndQuery.Substring(ResourcePath.Length);
            object resource = Properties.Resources.ResourceManager.GetObject(name, CultureInfo.InvariantCulture);
            if (resource == null)
            {
                return;
            }
            oS.utilCreateResponseAndBypassServer();
            oS.oResponse["Content-Type"] = ContentType(name);
            // Image resources come back as byte arrays and are sent as they are; every other
            // resource is taken as a string and sent as UTF-8.
            oS.responseBodyBytes = resource as byte[] ?? Encoding.UTF8.GetBytes((string)resource);
        }

        private void BeforeResponse(Session oS)
        {
            string contentType = oS.oResponse["Content-Type"];
            if (contentType != null && contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first </head> is matched, in any letter case; a page without one passes
                // through unchanged.
                oS.utilReplaceOnceInResponse("</head>", PageResources + "</head>", false);
            }
        }

        // The resource names end in their file type: omnipass_js, omnipass_css, blank_png, omnipass_xml.
        private static string ContentType(string name)
        {
            // The text after the last underscore picks the type: blank_png gives png, which maps
            // to image/png. A name with no underscore is taken whole, since LastIndexOf gives -1
            // and Substring starts at 0. Anything unmatched, such as omnipass_xml, is served as
            // text/xml.
            switch (name.Substring(name.LastIndexOf('_') + 1))
            {
                case "js":
                    return "application/javascript";
                case "css":
                    return "text/css";
                case "png":
                    return "image/png";
                default:
                    return "text/xml";
            }
        }
    }
}
