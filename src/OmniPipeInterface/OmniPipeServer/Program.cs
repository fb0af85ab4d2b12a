using System;
using System.Threading;

namespace OmniPipeInterface
{
    // Starts the pipe server for one user: OmniPipeServer <userid>
    class Program
    {
        static void Main(string[] args)
        {
            OmniServer server = new OmniServer();
            // The pipe name the web service connects to in RegisterPipe.
            server.StartServer("OMINPASS_LOCALHOST_" + args[0].ToUpper());
            Console.WriteLine("OmniServer serving user " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
