/*
 * Starts the remote server's main window only when no other process holds the named mutex; a
 * second launch finds it taken and exits without showing anything.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace PELRAVEL.CommandCenter.RemoteServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool aNewInstance = true;
            // Passing true lets this process own the mutex when it creates it. The using block
            // keeps the mutex alive until Application.Run returns.
            using (Mutex mtx = new Mutex(true, "PELRAVELCommandCenterRemoteServer", out aNewInstance))
            {
                if (aNewInstance)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    PELRAVELCommandCenterRemoteServer form = new PELRAVELCommandCenterRemoteServer();
                    // Registered before Run, so exceptions on the UI thread during the message
                    // loop go to the form's handler.
                    Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(form.UnhandledExceptionHandler);
                    Application.Run(form);
                }
            }
        }
    }
}
