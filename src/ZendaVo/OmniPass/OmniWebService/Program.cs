using System.ServiceProcess;

namespace ZendaVo.OmniPass.OmniWebService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new WebServiceHost()
			};
			ServiceBase.Run(ServicesToRun);			
        }
    }
}
