/*
 * Entry point that builds the proxy form hidden and runs it as the application's message loop;
 * exactly one argument equal to -showlog, in any letter case, makes the window and its log
 * visible.
 */
using System;

namespace ZendaVo.OmniPass.OmniProxy
{
    class Program
    {
        static OmniProxyFrm omniproxyfrm;

        [STAThread]
        static void Main(string[] args)
        {
            omniproxyfrm = new OmniProxyFrm();
            if ((args.Length == 1) && (args[0].Equals("-showlog", StringComparison.OrdinalIgnoreCase)))
            {
                omniproxyfrm.HideWindow(false);
            }
            System.Windows.Forms.Application.Run(omniproxyfrm);

        }
    }
}
