/*
 * Runs as an invisible form that exists only as a system tray icon and hosts the remote server's
 * HTTP listener on a separate thread. The constructor fills the tray menu's text boxes from saved
 * settings and starts the listener. The address, port and key boxes check their input when they
 * lose focus, save it to settings, and put back the saved value on empty or bad input. Restart,
 * Exit and form closing share one stop sequence over the two fields below: ask the listener to
 * stop, abort the thread if it is still alive, then null both fields. Left-clicking the icon
 * reports where the listener can be reached.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using PELRAVEL.CommandCenter.RemoteServer;
using System.Net.NetworkInformation;
using System.Net;

namespace PELRAVEL.CommandCenter.RemoteServer
{
    /// <summary>
    /// Forms version of PELRAVEL Command Center Remote Server.  This is nice and simple, because the Windows Forms framework is a lot nicer than dealing with services.  No debugging a
    /// service, just Ctrl+F5.  I sure do love.NET.
    /// </summary>
    public class PELRAVELCommandCenterRemoteServer : System.Windows.Forms.Form
    {
        #region instance variables

        /// <summary>
        /// Null when construction failed or after a stop; the tray click handler relies on that to
        /// report that no server is listening.
        /// </summary>
        private MCCRSListener mccrsListener;
        
        /// <summary>
        /// Thread whose body is the listener's StartListening; the stop sequence aborts it if it is
        /// still alive.
        /// </summary>
        private System.Threading.Thread listenerThread;
        #endregion

        #region member functions

        #region initialization
        /// <summary>
        /// Constructor
        /// </summary>
        public PELRAVELCommandCenterRemoteServer()
        {
            // Must run first, because it creates the tray icon and the text boxes that the next
            // lines fill.
            this.InitializeComponent();

            this.toolStripTextBoxAddress.Text = Properties.Settings.Default.IPAddress;
            this.toolStripTextBoxPort.Text = Properties.Settings.Default.Port.ToString();
            this.toolStripTextBoxSecurityKey.Text = Properties.Settings.Default.Key;
            Properties.Settings.Default.NormalizeXMLResponse = Properties.Settings.Default.NormalizeXMLResponse;
            Properties.Settings.Default.Save();

            // The Monitor Only check mark starts from the saved setting, and its click handler
            // keeps the two in step afterwards.
            if (Properties.Settings.Default.MonitorOnly)
            {
                this.toolStripMenuItemMonitorOnly.Checked = true;
            }

            // StartListening runs on its own thread so the tray's message loop stays responsive.
            // If the MCCRSListener constructor throws, mccrsListener stays null and a tray click
            // reports "Server not listening".
            try
            {
                // The log is cleared before the listener thread starts, so that thread's first
                // lines, a startup error among them, stay in it.
                MCCRSLogger.ClearLog();

                this.mccrsListener = new MCCRSListener(this);
            
                this.listenerThread = new Thread(new ThreadStart(this.mccrsListener.StartListening));
                this.listenerThread.Start();
            }
            catch (Exception ex)
            {
                // The error is logged under a context label and shown once in a message box; the
                // form still finishes constructing, so the tray icon stays available.
                MCCRSLogger.LogError(ex, "MCCRS Initialization");
                MessageBox.Show("Error initializing server.  See log for more details.", "PELRAVEL Command Center Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Cleans up when form closes
        /// </summary>
        private void PELRAVELCommandCenterRemoteServer_OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.mccrsListener != null)
            {
                // StopListening comes before Abort so the listener can shut down on its own; Abort
                // only deals with a thread still running afterwards.
                this.mccrsListener.StopListening();
            }

            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }

            // With both fields null, a later pass through this sequence skips every step.
            this.listenerThread = null;
            this.mccrsListener = null;
        }
        #endregion

        #region context menu event handlers
        /// <summary>
        /// Tells HTTP listener to stop listening, then shuts down gracefully
        /// </summary>
        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            if (this.mccrsListener != null)
            {
                this.mccrsListener.StopListening();
            }

            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }

            this.listenerThread = null;
            this.mccrsListener = null;

            // Close raises FormClosing, which runs the same stop sequence again; because both
            // fields are already null, it does nothing more.
            this.Close();
        }

        /// <summary>
        /// Sets up HTTP listener's host IP address
        /// </summary>
        private void toolStripTextBoxAddress_LostFocus(object sender, EventArgs e)
        {
            // Empty input puts back the saved address and saves nothing.
            if (this.toolStripTextBoxAddress.Text == string.Empty)
            {
                this.toolStripTextBoxAddress.Text = Properties.Settings.Default.IPAddress;
                return;
            }

            try
            {
                // The wildcard "*" is stored as it is. Any other text must parse as an IP address,
                // and a FormatException from Parse goes to the catch, which restores the saved
                // address.
                if (this.toolStripTextBoxAddress.Text != "*")
                {
                    IPAddress address = IPAddress.Parse(this.toolStripTextBoxAddress.Text);
                }
                // Saved only after the text has passed the check above.
                Properties.Settings.Default.IPAddress = this.toolStripTextBoxAddress.Text;
                Properties.Settings.Default.Save();
            }
            catch
            {
                this.toolStripTextBoxAddress.Text = Properties.Settings.Default.IPAddress;
            }
        }

        /// <summary>
        /// Sets up HTTP listener's port
        /// </summary>
        private void toolStripTextBoxPort_LostFocus(object sender, EventArgs e)
        {
            if (this.toolStripTextBoxPort.Text == string.Empty)
            {
                this.toolStripTextBoxPort.Text = Properties.Settings.Default.Port.ToString();
                return;
            }

            try
            {
                // Convert.ToInt32 accepts any text that fits an Int32, so "8080" is saved. "80a"
                // or "99999999999" throws, and the box reverts to the saved port.
                Properties.Settings.Default.Port = Convert.ToInt32(this.toolStripTextBoxPort.Text);
                Properties.Settings.Default.Save();
            }
            catch
            {
                this.toolStripTextBoxPort.Text = Properties.Settings.Default.Port.ToString();
            }
        }

        /// <summary>
        /// Sets up security key
        /// </summary>
        private void toolStripTextBoxSecurityKey_LostFocus(object sender, EventArgs e)
        {
            if (this.toolStripTextBoxSecurityKey.Text == string.Empty)
            {
                this.toolStripTextBoxSecurityKey.Text = Properties.Settings.Default.Key;
                return;
            }

            try
            {
                // Any non-empty text is accepted; the box's MaxLength of 64 limits its length.
                Properties.Settings.Default.Key = this.toolStripTextBoxSecurityKey.Text;
                Properties.Settings.Default.Save();
            }
            catch
            {
                this.toolStripTextBoxSecurityKey.Text = Properties.Settings.Default.Key;
            }
        }

        /// <summary>
        /// Restarts HTTP listener, allowing IP address and port changes to take affect
        /// </summary>
        private void toolStripMenuItemRestart_Click(object sender, EventArgs e)
        {
            if (this.mccrsListener != null)
            {
                // The old listener is stopped and its thread ended before a new listener and
                // thread replace them.
                this.mccrsListener.StopListening();
            }

            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }

            this.listenerThread = null;
            this.mccrsListener = null;

            // A fresh MCCRSListener is built on every restart, and the new thread runs its
            // StartListening just as at startup.
            this.mccrsListener = new MCCRSListener(this);
            this.listenerThread = new Thread(new ThreadStart(this.mccrsListener.StartListening));
            this.listenerThread.Start();
        }

        /// <summary>
        /// Shows which IP address/port the webserver is listening on with a popup
        /// </summary>
        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Right clicks are left to the context menu attached to the icon; only other buttons
            // show the balloon.
            if (e.Button == MouseButtons.Right) return;
            if (this.mccrsListener != null)
            {
                try
                {
                    string portString = this.mccrsListener.Port.ToString();
                    // The loopback URL is always listed first. When the address setting is "*",
                    // each DNS-eligible IPv4 unicast address of every adapter that is up is added
                    // with the same port, so port 8080 on a machine with one such adapter gives
                    // two lines.
                    string message = "Server listening for requests on: \n" + "http://127.0.0.1:" + portString + "/";
                    if (Properties.Settings.Default.IPAddress == "*")
                    {
                        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            //Make sure the  OperationalStatus is up.
                            if (adapter.OperationalStatus == OperationalStatus.Up)
                            {
                                IPInterfaceProperties properties = adapter.GetIPProperties();
                                foreach (IPAddressInformation address in properties.UnicastAddresses)
                                {
                                    if (address.IsDnsEligible && address.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        message += "\nhttp://" + address.Address + ":" + portString + "/";
                                    }
                                }
                            }
                        }
                        this.notifyIcon.ShowBalloonTip(100, Application.ProductName, message, ToolTipIcon.Info);
                    }
                    else
                    {
                        // For a specific address, the balloon shows the listener's own prefix text
                        // instead of the loopback-based list.
                        this.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Server listening for requests on: \n" + this.mccrsListener.GetPrefixes(), ToolTipIcon.Info);
                    }
                }
                catch (Exception ex)
                {
                    // Failures while reading the port or the adapters are logged only, and no
                    // balloon appears.
                    MCCRSLogger.LogError(ex, "System tray left click");
                }
            }
            else
            {
                // Reached whenever the listener field is null.
                this.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Server not listening", ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Shows about box with version and copyright info
        /// </summary>
        private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
        {
            AboutBox1 aboutBox = new AboutBox1();
            aboutBox.ShowDialog();
            // The modal dialog is disposed as soon as ShowDialog returns.
            aboutBox.Dispose();
        }

        /// <summary>
        /// Toggles monitor only state
        /// </summary>
        private void toolStripMenuItemMonitorOnly_Click(object sender, EventArgs e)
        {
            // Flips and saves the stored flag, then sets the check mark from the saved value
            // rather than from the menu item's own state.
            Properties.Settings.Default.MonitorOnly = !Properties.Settings.Default.MonitorOnly;
            Properties.Settings.Default.Save();

            this.toolStripMenuItemMonitorOnly.Checked = Properties.Settings.Default.MonitorOnly;
        }
        #endregion

        #region exception handling
        /// <summary>
        /// Top level exception handler - logs unknown errors
        /// </summary>
        public void UnhandledExceptionHandler(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Logs the exception and points the user to the log; it leaves the listener and its
            // thread untouched.
            MCCRSLogger.LogError(e.Exception);

            MessageBox.Show("An unknown error has occurred.  Please see log for more details.", "PELRAVEL Command Center Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion
        #endregion
#region IDisposable
        /// <summary>
        /// Free the instance variables of this object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container owns the tray icon and its context menu, which were created
            // with it, so disposing it also disposes them and removes the icon from the tray.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components;
        public System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSecurity;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBoxSecurityKey;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemPort;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBoxAddress;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBoxPort;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRestart;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAbout;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        /// <summary>
        /// The Monitor Only item and the key box sit together under the Security submenu; the
        /// address and port boxes sit under HTTP Listener.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemMonitorOnly;

        /// <summary>
        /// Builds the tray icon and its context menu
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PELRAVELCommandCenterRemoteServer));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemSecurity = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemMonitorOnly = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripTextBoxSecurityKey = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripMenuItemPort = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripTextBoxAddress = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripTextBoxPort = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "PELRAVEL Command Center Remote Server";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.BackColor = System.Drawing.SystemColors.Window;
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemSecurity,
            this.toolStripMenuItemPort,
            this.toolStripSeparator2,
            this.toolStripMenuItemRestart,
            this.toolStripSeparator1,
            this.toolStripMenuItemAbout,
            this.toolStripMenuItemExit});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(153, 148);
            // 
            // toolStripMenuItemSecurity
            // 
            this.toolStripMenuItemSecurity.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemMonitorOnly,
            this.toolStripTextBoxSecurityKey});
            this.toolStripMenuItemSecurity.Image = global::PELRAVEL.CommandCenter.Properties.Resources.key;
            this.toolStripMenuItemSecurity.Name = "toolStripMenuItemSecurity";
            this.toolStripMenuItemSecurity.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemSecurity.Text = "Security";
            // 
            // toolStripMenuItemMonitorOnly
            // 
            this.toolStripMenuItemMonitorOnly.Name = "toolStripMenuItemMonitorOnly";
            this.toolStripMenuItemMonitorOnly.Size = new System.Drawing.Size(210, 22);
            this.toolStripMenuItemMonitorOnly.Text = "Monitor Only";
            this.toolStripMenuItemMonitorOnly.ToolTipText = "Disable remote overclocking capabilities";
            this.toolStripMenuItemMonitorOnly.Click += new System.EventHandler(this.toolStripMenuItemMonitorOnly_Click);
            // 
            // toolStripTextBoxSecurityKey
            // 
            this.toolStripTextBoxSecurityKey.BackColor = System.Drawing.SystemColors.Window;
            this.toolStripTextBoxSecurityKey.ForeColor = System.Drawing.SystemColors.WindowText;
            this.toolStripTextBoxSecurityKey.MaxLength = 64;
            this.toolStripTextBoxSecurityKey.Name = "toolStripTextBoxSecurityKey";
            this.toolStripTextBoxSecurityKey.Size = new System.Drawing.Size(150, 23);
            this.toolStripTextBoxSecurityKey.ToolTipText = "Enter the security key for validating remote clients";
            this.toolStripTextBoxSecurityKey.LostFocus += new System.EventHandler(this.toolStripTextBoxSecurityKey_LostFocus);
            // 
            // toolStripMenuItemPort
            // 
            this.toolStripMenuItemPort.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripTextBoxAddress,
            this.toolStripTextBoxPort});
            this.toolStripMenuItemPort.Image = global::PELRAVEL.CommandCenter.Properties.Resources.server_connect;
            this.toolStripMenuItemPort.Name = "toolStripMenuItemPort";
            this.toolStripMenuItemPort.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemPort.Text = "HTTP Listener";
            // 
            // toolStripTextBoxAddress
            // 
            this.toolStripTextBoxAddress.Name = "toolStripTextBoxAddress";
            this.toolStripTextBoxAddress.Size = new System.Drawing.Size(100, 23);
            this.toolStripTextBoxAddress.ToolTipText = "Enter the IP Address to listen on";
            this.toolStripTextBoxAddress.LostFocus += new System.EventHandler(this.toolStripTextBoxAddress_LostFocus);
            // 
            // toolStripTextBoxPort
            // 
            this.toolStripTextBoxPort.Name = "toolStripTextBoxPort";
            this.toolStripTextBoxPort.Size = new System.Drawing.Size(100, 23);
            this.toolStripTextBoxPort.ToolTipText = "Enter the port number to listen on";
            this.toolStripTextBoxPort.LostFocus += new System.EventHandler(this.toolStripTextBoxPort_LostFocus);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(149, 6);
            // 
            // toolStripMenuItemRestart
            // 
            this.toolStripMenuItemRestart.Image = global::PELRAVEL.CommandCenter.Properties.Resources.server_go;
            this.toolStripMenuItemRestart.Name = "toolStripMenuItemRestart";
            this.toolStripMenuItemRestart.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemRestart.Text = "Restart Server";
            this.toolStripMenuItemRestart.ToolTipText = "Restart HTTP Listener to apply IP address and/or port changes";
            this.toolStripMenuItemRestart.Click += new System.EventHandler(this.toolStripMenuItemRestart_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // toolStripMenuItemAbout
            // 
            this.toolStripMenuItemAbout.Image = global::PELRAVEL.CommandCenter.Properties.Resources.info;
            this.toolStripMenuItemAbout.Name = "toolStripMenuItemAbout";
            this.toolStripMenuItemAbout.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemAbout.Text = "About";
            this.toolStripMenuItemAbout.Click += new System.EventHandler(this.toolStripMenuItemAbout_Click);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Image = global::PELRAVEL.CommandCenter.Properties.Resources.door_in;
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemExit.Text = "Exit";
            this.toolStripMenuItemExit.ToolTipText = "Stop HTTP Listener and exit PELRAVEL Command Center Remote Server";
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
            // 
            // PELRAVELCommandCenterRemoteServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PELRAVELCommandCenterRemoteServer";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "PELRAVEL Command Center Remote Server";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PELRAVELCommandCenterRemoteServer_OnFormClosing);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
