using System.Runtime.InteropServices;

// The appid of the SSL certificate binding (OmniWebServiceHelper.ConfigurePortWithSslCertificate).
[assembly: Guid("6f1d3c52-8a0e-4b7d-9c31-2e5a7b40d9f8")]
