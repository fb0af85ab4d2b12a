/*
 * Hosts a log window around a FiddlerHelper instance and manages one shared child console process.
 * The constructor hides the form by default and hands FiddlerHelper a delegate to ShowLog. Loading
 * the form starts FiddlerHelper and subscribes to session ending, and either closing the form or
 * ending the session stops it. ShowLog drops messages while the window is hidden and marshals onto
 * the UI thread when called from another thread. The static Start and Stop keep at most one child
 * process, whose path comes from the OmniWebServiceConsole app setting.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZendaVo.OmniPass.OmniProxy
{
    public partial class OmniProxyFrm : Form
    {
        /// <summary>
        /// Static and shared by every instance; null means no child process is running, which is
        /// how Start avoids launching a second one.
        /// </summary>
        private static Process _clientProcess;
        private FiddlerHelper.ShowLogFn logfn;
        private FiddlerHelper fiddlerHelper;
        private bool HideProxy;

        public OmniProxyFrm()
        {
            InitializeComponent();
            // Hidden by default; Program calls HideWindow(false) after construction when -showlog
            // is passed.
            HideProxy = true;
            HideWindow(HideProxy);
            logfn = new FiddlerHelper.ShowLogFn(ShowLog);
            // FiddlerHelper reports through this delegate, so its messages reach the text box only
            // while the window is shown.
            fiddlerHelper = new FiddlerHelper(logfn);
        }

        public void HideWindow(bool hide)
        {
            HideProxy = hide;
            if (HideProxy)
            {
                Opacity = 0;
                this.Visible = false;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.SizableToolWindow;
            }
            else
            {
                Opacity = 100;
                this.Visible = true;
                ShowInTaskbar = true;
            }
        }

        public void StartFiddler()
        {
            fiddlerHelper.Start();
        }

        public void StopFiddler()
        {
            fiddlerHelper.Stop();
        }

        public void ShowLog(string log)
        {
            // Messages are discarded, not buffered, while hidden, so showing the window later
            // starts from an empty log.
            if (HideProxy)
            {
                return;
            }

            // Calls from other threads go through Invoke, which blocks the caller until the UI
            // thread has appended the line.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    Log_richTextBox.AppendText(log + "\n");
                }));
                return;
            }

            Log_richTextBox.AppendText(log + "\n");
        }

        private void OmniProxyFrm_Load(object sender, EventArgs e)
        {
            // Subscribed here so StopFiddler also runs when the user logs off or the system shuts
            // down.
            SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);
            StartFiddler();
        }

        private void OmniProxyFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            StopFiddler();
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            StopFiddler();
        }

        public static bool Start()
        {
            if (_clientProcess == null)
            {
                try
                {
                    _clientProcess = new Process();
                    // The setting is resolved against the application's base directory; a missing
                    // setting or failed launch lands in the catch, which clears the field and
                    // returns false.
                    string console = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["OmniWebServiceConsole"]);
                    _clientProcess.StartInfo.FileName = console;
                    _clientProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(console);
                    // Redirecting the standard streams below requires UseShellExecute to be false.
                    _clientProcess.StartInfo.UseShellExecute = false;
                    _clientProcess.StartInfo.RedirectStandardInput = true;
                    _clientProcess.StartInfo.RedirectStandardOutput = true;
                    _clientProcess.StartInfo.RedirectStandardError = true;
                    _clientProcess.Start();
                    // Asynchronous reads keep the output and error pipes draining so the child
                    // does not stall on a full buffer.
                    _clientProcess.BeginOutputReadLine();
                    _clientProcess.BeginErrorReadLine();
                }
                catch (Exception)
                {
                    _clientProcess = null;
                    return false;
                }
            }
            return true;
        }

        public static bool Stop()
        {
            if (_clientProcess != null)
            {
                // Closing standard input signals the child to finish; WaitForExit then blocks with
                // no timeout until it exits.
                _clientProcess.StandardInput.Close();
                _clientProcess.WaitForExit();
                _clientProcess.Dispose();
                _clientProcess = null;
            }
            return true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Stretches the log box over the whole client area on every resize.
            Log_richTextBox.SetBounds(0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height);
        }
    }
}
