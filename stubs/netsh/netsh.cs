// Stand-in for Windows' netsh.exe, the HTTP.sys configuration tool, which is not here. It does only
// what OmniWebServiceHelper asks of it:
//   netsh http add sslcert ipport=IP:PORT certhash=THUMBPRINT appid={GUID}
//   netsh http delete sslcert ipport=IP:PORT
// Mono's HttpListener serves HTTPS on a port with the certificate and key that it finds as PORT.cer
// and PORT.pvk in ~/.config/.mono/httplistener, so the binding writes them there: the certificate
// from the LocalMachine My store, its private key from the machine key container named by its
// thumbprint, where the web service keeps it under Mono.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

static class Netsh
{
    static int Main(string[] args)
    {
        if (args.Length < 4 || args[0] != "http" || (args[1] != "add" && args[1] != "delete") || args[2] != "sslcert")
        {
            Console.WriteLine("usage: netsh http add|delete sslcert ipport=IP:PORT [certhash=HASH appid={GUID}]");
            return 1;
        }
        var param = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
        string ipport = param["ipport"];
        string port = ipport.Substring(ipport.LastIndexOf(':') + 1);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
        string cer = Path.Combine(dir, port + ".cer");
        string pvk = Path.Combine(dir, port + ".pvk");

        if (args[1] == "delete")
        {
            File.Delete(cer);
            File.Delete(pvk);
            Console.WriteLine("SSL Certificate successfully deleted");
            return 0;
        }

        X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, param["certhash"], false);
        store.Close();
        if (found.Count == 0)
        {
            Console.WriteLine("SSL Certificate add failed: no certificate " + param["certhash"] + " in the LocalMachine My store");
            return 1;
        }
        RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters
        {
            KeyContainerName = found[0].Thumbprint,
            Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey
        });
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(cer, found[0].RawData);
        new PrivateKey { RSA = key }.Save(pvk);
        Console.WriteLine("SSL Certificate successfully added");
        return 0;
    }
}
