using System.Reflection;
using System.Resources;

namespace ZendaVo.OmniPass.OmniWebService
{
    // Runs the web service in a console: it serves until Enter or the end of standard input.
    class OmniWebServiceConsole
    {
        static void Main()
        {
            Assembly asm = typeof(OmniWebServiceHelper).Assembly;
            new OmniWebServiceHelper(true, new ResourceManager("ZendaVo.OmniPass.OmniWebService.Properties.Resources", asm), asm).Start();
        }
    }
}
