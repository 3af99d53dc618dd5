/*
 * Drives the tray menu of PELRAVELCommandCenterRemoteServer through ServerHarness. Clicks and
 * entries run on the UI thread via OnUi or Enter, and their effects are checked in the saved
 * Settings, in the menu item's state and in the HTTP replies. The tests cover monitor-only, the
 * key, address and port boxes, restart, About, Exit, closing the form, unhandled UI exceptions and
 * the tray left click.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PELRAVEL.CommandCenter.Properties;
using PELRAVEL.CommandCenter.RemoteServer;
using Xunit;

namespace PELRAVEL.CommandCenter.Tests
{
    public class TrayTests
    {
        [Fact]
        public void MonitorOnlyClickFlipsTheSavedSettingAndCheckMark()
        {
            // With no control center running, /ocov answers 503 once monitor-only is off, which
            // tells it apart from the 403 that monitor-only gives.
            ControlCenterStandIn.Stop();
            using (ServerHarness server = new ServerHarness())
            {
                ToolStripMenuItem item = server.Item<ToolStripMenuItem>("toolStripMenuItemMonitorOnly");

                server.OnUi(delegate() { item.PerformClick(); });
                // Reload rereads the stored settings, so the assertion shows that the click saved
                // the value and did not only change it in memory.
                Settings.Default.Reload();
                Assert.True(Settings.Default.MonitorOnly);
                Assert.True(item.Checked);
                Assert.Equal(403, server.Get("/ocov").Status);

                server.OnUi(delegate() { item.PerformClick(); });
                Assert.False(Settings.Default.MonitorOnly);
                Assert.False(item.Checked);
                Assert.Equal(503, server.Get("/ocov").Status);
            }
        }

        [Fact]
        public void KeyBoxSavesTheNewPasswordAndKeepsItWhenEmptied()
        {
            using (ServerHarness server = new ServerHarness())
            {
                server.Enter("toolStripTextBoxSecurityKey", "new-key");
                Settings.Default.Reload();
                Assert.Equal("new-key", Settings.Default.Key);
                // Only the new key is accepted now: an unknown path gives 404 with it and 401 with
                // the harness's original key.
                Assert.Equal(404, server.Get("/unknown", "new-key").Status);
                Assert.Equal(401, server.Get("/unknown", ServerHarness.KEY).Status);

                // An empty key is not saved; the old key stays and is written back into the box.
                server.Enter("toolStripTextBoxSecurityKey", "");
                Assert.Equal("new-key", Settings.Default.Key);
                Assert.Equal("new-key", server.Item<ToolStripTextBox>("toolStripTextBoxSecurityKey").Text);
            }
        }

        [Fact]
        public void ListenerBoxesSaveValidValuesAndPutTheSavedOnesBack()
        {
            using (ServerHarness server = new ServerHarness())
            {
                server.Enter("toolStripTextBoxAddress", "not-an-address");
                Assert.Equal("127.0.0.1", Settings.Default.IPAddress);
                Assert.Equal("127.0.0.1", server.Item<ToolStripTextBox>("toolStripTextBoxAddress").Text);
                server.Enter("toolStripTextBoxAddress", "127.0.0.2");
                Assert.Equal("127.0.0.2", Settings.Default.IPAddress);
                server.Enter("toolStripTextBoxAddress", "*");
                Assert.Equal("*", Settings.Default.IPAddress);

                int port = server.Port;
                // A non-numeric port leaves the port the harness listens on as the saved value.
                server.Enter("toolStripTextBoxPort", "eighty");
                Assert.Equal(port, Settings.Default.Port);
                Assert.Equal(port.ToString(), server.Item<ToolStripTextBox>("toolStripTextBoxPort").Text);
                server.Enter("toolStripTextBoxPort", "8123");
                Assert.Equal(8123, Settings.Default.Port);
            }
        }

        [Fact]
        public void RestartMovesTheListenerToTheSavedPort()
        {
            using (ServerHarness server = new ServerHarness())
            {
                int oldPort = server.Port;
                int newPort = ServerHarness.FreePort();
                server.Enter("toolStripTextBoxPort", newPort.ToString());

                // Restart reopens the listener from the saved settings; WaitForListener polls
                // until the new port accepts connections, and the old port must then be closed.
                server.OnUi(delegate() { server.Item<ToolStripMenuItem>("toolStripMenuItemRestart").PerformClick(); });

                ServerHarness.WaitForListener(newPort);
                Assert.Equal(404, ServerHarness.Send(newPort, "/unknown", ServerHarness.KEY, null).Status);
                Assert.False(ServerHarness.Listening(oldPort));
            }
        }

        [Fact]
        public void AboutShowsProductVersionAndCopyrightUntilOk()
        {
            using (ServerHarness server = new ServerHarness())
            {
                // The click is posted with BeginInvoke so that the test thread carries on at once
                // and finds the About box by polling.
                server.Form.BeginInvoke(new MethodInvoker(server.Item<ToolStripMenuItem>("toolStripMenuItemAbout").PerformClick));
                AboutBox1 about = ServerHarness.WaitFor(ServerHarness.FindForm<AboutBox1>);

                string text = "";
                Button ok = null;
                server.OnUi(delegate()
                {
                    foreach (Control control in about.Controls)
                    {
                        text += control.Text + "\n";
                        if (control is Button)
                            ok = (Button)control;
                    }
                });
                Assert.Equal("PELRAVEL Command Center Remote Server\nVersion 1.0.0.0\nCopyright © PELRAVEL\n&OK\n", text);

                server.OnUi(ok.PerformClick);
                // The OK click closes the box, and the test waits until it is disposed.
                ServerHarness.WaitFor(delegate() { return about.IsDisposed ? about : null; });
            }
        }

        [Fact]
        public void ExitStopsTheListener()
        {
            using (ServerHarness server = new ServerHarness())
            {
                // Exit must both dispose the form and close the listening port.
                server.OnUi(delegate() { server.Item<ToolStripMenuItem>("toolStripMenuItemExit").PerformClick(); });
                Assert.True(server.Form.IsDisposed);
                Assert.False(ServerHarness.Listening(server.Port));
            }
        }

        [Fact]
        public void ClosingTheFormStopsTheListener()
        {
            using (ServerHarness server = new ServerHarness())
            {
                // Closing the form alone, without Exit, is enough to stop the listener.
                server.OnUi(server.Form.Close);
                Assert.False(ServerHarness.Listening(server.Port));
            }
        }

        [Fact]
        public void UnhandledUiExceptionIsLoggedAndReported()
        {
            using (ServerHarness server = new ServerHarness())
            {
                // The Guid makes the message unique, so it cannot match an entry left in the log
                // by another test.
                string message = "unhandled " + Guid.NewGuid();
                server.Form.BeginInvoke(new MethodInvoker(delegate() { Application.OnThreadException(new InvalidOperationException(message)); }));

                Form report = ServerHarness.WaitFor(delegate()
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // The report is any other open form that has the product title and a
                        // created handle.
                        if (!(form is PELRAVELCommandCenterRemoteServer) && form.IsHandleCreated && form.Text == "PELRAVEL Command Center Remote Server")
                            return form;
                    }
                    return null;
                });
                server.OnUi(report.Close);
                Assert.Contains(message, File.ReadAllText(ServerHarness.Log));
            }
        }

        [Theory]
        [InlineData("*")]
        [InlineData("127.0.0.1")]
        public void TrayLeftClickShowsTheListeningAddresses(string address)
        {
            using (ServerHarness server = new ServerHarness())
            {
                server.Enter("toolStripTextBoxAddress", address);
                // The handler is private, so it is called by reflection with a left click on the
                // notify icon; for both a wildcard and a single address, it must not log a "System
                // tray left click" entry.
                MethodInfo click = typeof(PELRAVELCommandCenterRemoteServer).GetMethod("notifyIcon_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
                server.OnUi(delegate() { click.Invoke(server.Form, new object[] { server.Form.notifyIcon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }); });
                Assert.DoesNotContain("System tray left click", File.ReadAllText(ServerHarness.Log));
            }
        }
    }
}
