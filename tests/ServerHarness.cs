using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PELRAVEL.CommandCenter.Properties;
using PELRAVEL.CommandCenter.RemoteServer;
using Xunit;

// One server, one set of saved settings and one tray form at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELRAVEL.CommandCenter.Tests
{
    /// <summary>
    /// The remote server started as the program starts: Program.Main on an STA thread, with the
    /// settings pointed at 127.0.0.1 and a free port.
    /// </summary>
    internal sealed class ServerHarness : IDisposable
    {
        internal const string KEY = "test-key";
        internal static readonly string Log = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "MCCRS.log");

        internal readonly PELRAVELCommandCenterRemoteServer Form;
        private readonly Thread uiThread;

        internal ServerHarness(bool monitorOnly = false)
        {
            // Exit, closing and Restart abort a running listener thread; under Mono an abort in
            // the middle of logging can leave MCCRS.log locked for the rest of the process, so
            // each server starts on a new log file.
            File.Delete(Log);

            Settings.Default.IPAddress = "127.0.0.1";
            Settings.Default.Port = FreePort();
            Settings.Default.Key = KEY;
            Settings.Default.MonitorOnly = monitorOnly;

            MethodInfo main = typeof(PELRAVELCommandCenterRemoteServer).Assembly.EntryPoint;
            this.uiThread = new Thread(delegate() { main.Invoke(null, null); });
            this.uiThread.SetApartmentState(ApartmentState.STA);
            this.uiThread.IsBackground = true;
            this.uiThread.Start();

            this.Form = WaitFor(delegate() { return FindForm<PELRAVELCommandCenterRemoteServer>(); });
            WaitForListener(Settings.Default.Port);
        }

        internal int Port
        {
            get { return Settings.Default.Port; }
        }

        internal static T FindForm<T>() where T : Form
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is T && form.IsHandleCreated)
                    return (T)form;
            }
            return null;
        }

        internal static T WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 200; i++)
            {
                T found = probe();
                if (found != null)
                    return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException("Gave up waiting for " + typeof(T).Name);
        }

        internal static void WaitForListener(int port)
        {
            WaitFor(delegate() { return Listening(port) ? "listening" : null; });
        }

        internal static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A menu item or text box of the tray's context menu, found by its name.
        /// </summary>
        internal T Item<T>(string name) where T : ToolStripItem
        {
            return (T)Find(this.Form.notifyIcon.ContextMenuStrip.Items, name);
        }

        private static ToolStripItem Find(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripItem found = item.Name == name ? item : null;
                if (found == null && item is ToolStripDropDownItem)
                    found = Find(((ToolStripDropDownItem)item).DropDownItems, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal void OnUi(MethodInvoker action)
        {
            this.Form.Invoke(action);
        }

        /// <summary>
        /// Types text into a tray text box and leaves it, as the user does.
        /// </summary>
        internal void Enter(string textBoxName, string text)
        {
            ToolStripTextBox box = Item<ToolStripTextBox>(textBoxName);
            OnUi(delegate()
            {
                box.Text = text;
                typeof(ToolStripControlHost).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
            });
        }

        internal HttpResult Get(string path, string key = KEY)
        {
            return Send(this.Port, path, key, null);
        }

        internal HttpResult Post(string path, string body)
        {
            return Send(this.Port, path, KEY, body);
        }

        internal static HttpResult Send(int port, string path, string key, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("PELRAVELCommandCenter:" + key));
            request.KeepAlive = false;
            request.Timeout = 30000;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return new HttpResult(response);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                    return new HttpResult(response);
            }
        }

        /// <summary>
        /// Leaves through the tray's Exit item, unless the test already closed the form. The
        /// listener is stopped and its thread let end first: Exit aborts a listener thread that is
        /// still running, which under Mono can lock MCCRS.log or crash the process (README, Known
        /// issue); the tests of Exit, closing and Restart take that path themselves.
        /// </summary>
        public void Dispose()
        {
            if (!this.Form.IsDisposed)
            {
                BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
                MCCRSListener listener = (MCCRSListener)typeof(PELRAVELCommandCenterRemoteServer).GetField("mccrsListener", field).GetValue(this.Form);
                Thread listenerThread = (Thread)typeof(PELRAVELCommandCenterRemoteServer).GetField("listenerThread", field).GetValue(this.Form);
                OnUi(listener.StopListening);
                listenerThread.Join(10000);
                OnUi(delegate() { Item<ToolStripMenuItem>("toolStripMenuItemExit").PerformClick(); });
            }
            this.uiThread.Join(10000);
            Application.ThreadException -= this.Form.UnhandledExceptionHandler;
        }
    }

    internal sealed class HttpResult
    {
        internal readonly int Status;
        internal readonly string Body;

        internal HttpResult(HttpWebResponse response)
        {
            this.Status = (int)response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                this.Body = reader.ReadToEnd();
        }
    }
}
