/*
 * Runs a small HTTP server that checks Basic credentials on each request, chooses an action from
 * the URL path, and writes back an XML or plain-text body. Read paths open a fresh MCCHM snapshot
 * and serialize part of it with XmlSerializer. /applyOCOV writes posted values into
 * MCCOCSharedMemory, commits them, and polls for a result. Command paths start function.exe with
 * the path as its argument. StartListening does not return until shouldListen is cleared or the
 * listener fails, so StopListening and Restart work through that flag and the shared server field.
 * Failures are shown as tray balloon tips and logged through MCCRSLogger.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using PELRAVEL.CommandCenter;
using PELRAVEL.CommandCenter.Exceptions;
using PELRAVEL.CommandCenter.Properties;


namespace PELRAVEL.CommandCenter.RemoteServer
{
	/// <summary>
	/// Holds at most one HttpListener in the server field; StartListening creates it, and
	/// StopListening or Restart tear it down.
	/// </summary>
	class MCCRSListener
	{
		/***************************************************************************
		* Public Members
		**************************************************************************/
		private const Int32 RequestThreadAbortedException = 995;

		const string DEFAULT = "default";
		const string AUTO = "auto";

		/// <summary>
		/// The tray form is kept so that every failure can be shown through its notifyIcon balloon
		/// tip.
		/// </summary>
		public MCCRSListener(PELRAVELCommandCenterRemoteServer mainForm)
		{
			systray = mainForm;
		}

		/// <summary>
		/// Holds zero until StartListening has read the settings, and afterwards the port actually
		/// used, including the fallback of 80.
		/// </summary>
		public Int32 Port
		{
			get { return port; }
		}

		/// <summary>
		/// Reads the address and port from settings, tries to add a firewall rule, starts the
		/// listener, then serves requests one at a time until the flag is cleared.
		/// </summary>
		public void StartListening()
		{
			string localaddress;

			localaddress = PELRAVEL.CommandCenter.Properties.Settings.Default.IPAddress;
			// "*" binds all addresses. Any other value must parse as an IP address and is
			// rewritten in its canonical text form.
			if (localaddress != "*")
			{
				try
				{
					localaddress = System.Net.IPAddress.Parse(PELRAVEL.CommandCenter.Properties.Settings.Default.IPAddress).ToString();
					MCCRSLogger.LogMessage("localaddress: " + localaddress);
				}
				catch (FormatException ex)
				{
					systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error starting server: " + ex.Message, ToolTipIcon.Error);
					MCCRSLogger.LogError(ex, "Error starting server");
					return;
				}
				catch (Exception ex)
				{
					systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "An error occured: " + ex.Message, ToolTipIcon.Error);
					MCCRSLogger.LogError(ex, "An error occured");
					return;
				}
			}
			else
				MCCRSLogger.LogMessage("localaddress: *");

			try
			{
				port = PELRAVEL.CommandCenter.Properties.Settings.Default.Port;
			}
			catch
			{
				// If reading the Port setting throws, port 80 is used instead.
				port = 80;
			}
			MCCRSLogger.LogMessage("port: " + port.ToString());

			MCCRSLogger.LogMessage("Checking Windows firewall for an exception for port: " + port.ToString());
			// The firewall step is only tried on NT platforms; OpenFirewall logs its own failures,
			// so startup goes on regardless.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				OpenFirewall(port);

			server = new HttpListener();
			HttpListenerPrefixCollection pref = server.Prefixes;
			pref.Add("http://" + localaddress + ":" + port.ToString() + "/");
			try
			{
				server.Start();
				server.AuthenticationSchemes = AuthenticationSchemes.Basic;
				// IgnoreWriteExceptions stops a client that disconnects mid-response from making
				// the body write throw.
				server.IgnoreWriteExceptions = true;
			}
			catch (Exception ex)
			{
				systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error starting server: " + ex.Message, ToolTipIcon.Error);
				MCCRSLogger.LogError(ex, "Error starting server");
				// Only Restart sets the flag back to true, so after a failed start a plain
				// StartListening call would skip the loop.
				shouldListen = false;
				return;
			}

			// Requests are served in turn, and GetContext is called again only after the current
			// response is written. A slow /applyOCOV, which can poll for about eight seconds,
			// therefore holds up every other client.
			while (shouldListen)
			{
				try
				{
					HttpListenerContext context = server.GetContext();

					try
					{
						HttpListenerRequest request = context.Request;
						HttpListenerResponse response = context.Response;
						// The cast relies on the Basic scheme set above. The user name must equal
						// the fixed literal and the password must equal the Key setting.
						HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;

						if (identity.Name == "PELRAVELCommandCenter" && identity.Password == PELRAVEL.CommandCenter.Properties.Settings.Default.Key)
							ProcessRequestData(request, response);
						else
						{
							// A rejected request gets 401 with an <error> XML body, and the same
							// text is used as the status description.
							String sMessage = sendError(ERR_ACCESS_DENIED);
							setResponseStatus(response, HttpStatusCode.Unauthorized, sMessage);
							byte[] b = System.Text.Encoding.UTF8.GetBytes(sMessage);
							response.ContentLength64 = b.Length; 
							System.IO.Stream output = response.OutputStream;
							output.Write(b, 0, b.Length);
							output.Close();
						}
						try
						{
							// ProcessRequestData has normally closed the response already, so the
							// empty catch swallows a failure on this second close.
							context.Response.Close();
						}
						catch
						{
						}
					}
					catch (HttpListenerException ex)
					{
						// A per-request failure with the abort code is ignored. Any other listener
						// error is shown and logged, and the loop keeps serving.
						if (ex.ErrorCode != RequestThreadAbortedException)
						{
							systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error processing request: " + ex.Message, ToolTipIcon.Error);
							MCCRSLogger.LogError(ex, "Error processing request");
						}
					}
					catch (ThreadAbortException)
					{
					}
					catch (Exception ex)
					{
						// Tries to send a 500 response describing the exception. If this write
						// throws as well, the outer handler catches it and the loop ends.
						systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error processing request: " + ex.Message, ToolTipIcon.Error);
						MCCRSLogger.LogError(ex, "Error processing request");
						HttpListenerResponse response = context.Response;
						String sMessage = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, sMessage);
						byte[] b = System.Text.Encoding.UTF8.GetBytes(sMessage);
						response.ContentLength64 = b.Length;
						System.IO.Stream output = response.OutputStream;
						output.Write(b, 0, b.Length);
						output.Close();
					}
				}
				catch (HttpListenerException ex)
				{
					// GetContext fails with the abort code when StopListening stops the listener,
					// and that ends the loop. Other listener errors are logged, and the loop waits
					// for the next request.
					if (ex.ErrorCode == RequestThreadAbortedException)
						shouldListen = false;
					else
						MCCRSLogger.LogError(ex);
				}
				catch (ThreadAbortException)
				{
				}

				catch (Exception ex)
				{
					// Any other exception from GetContext or the per-request handlers ends the
					// loop.
					shouldListen = false;
					MCCRSLogger.LogError(ex);
				}
			}
		}

		/// <summary>
		/// Stops the current listener, re-arms the flag and calls StartListening on the caller's
		/// thread, so this method blocks until the new loop ends.
		/// </summary>
		public void Restart()
		{
			systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Restarting server", ToolTipIcon.Info);
			if (server != null)
			{
				server.Stop();
				server = null;
			}
			shouldListen = true;
			StartListening();
		}

		public void StopListening()
		{
			// The flag is cleared first so that the loop exits when its blocked GetContext throws
			// after the listener is stopped.
			shouldListen = false;
			if (server != null)
			{
				try
				{
					server.Stop();
					server.Abort();
					server.Close();
				}
				finally
				{
					// The field is cleared even if Stop, Abort or Close throws.
					server = null;
				}
			}
		}

		public string GetPrefixes()
		{
			if (server != null)
			{
				string prefixes = "";
				foreach (string prefix in server.Prefixes)
				{
					prefixes += prefix;
				}
				return prefixes;
			}
			else
				return "Not Available";
		}

		/// <summary>
		/// These texts become the message element of the &lt;error&gt; or &lt;info&gt; XML bodies
		/// built by sendError and sendMessage.
		/// </summary>
		const string ERR_INVALID_ARGS = "Invalid Arguments";
		const string ERR_EMPTY_POST_REQUEST = "The server request is empty, no actions will be performed";
		const string ERR_UNKNOWN_COMMAND = "Unknown Command";
		const string ERR_ACCESS_DENIED = "Access denied";

		const string SETTINGS_SUCCESSFUL = " Successfully applied new settings";
		const string SETTINGS_FAILED = "Failed to apply new settings on host";
		const string SETTINGS_SUCCESSFUL_RESTART = "Successfully applied new settings - Restart Required";
		const string PROCESS_ABORTED = "Command could not complete successfully.  Process aborted.";
		const string UNKNOWN_STATE = "Press Refresh to get the latest values.";

		const string COMMAND_PROCESSED = "Command successfully sent to host";
		const string RESET_APPLIED = "Values successfully reset";
		const string COMMANDCENTER_RUNNING = "Control Center is already running";
		const string COMMANDCENTER_STARTING = "Starting Control Center on host PC";
		const string COMMANDCENTER_ERROR_STARTING = "Could not start Control Center on host PC";

		/***************************************************************************
		* Privte Members
		**************************************************************************/

		PELRAVELCommandCenterRemoteServer systray;
		HttpListener server;
		Int32 port;
		/// <summary>
		/// Read by the loop in StartListening and written by StopListening and Restart; volatile so
		/// the loop sees a change made on another thread.
		/// </summary>
		volatile bool shouldListen = true;

		/// <summary>
		/// Each case sets responseString and, on failure, a status code; status stays 200 where
		/// none is set. The shared tail writes the body as UTF-8 with its length and closes the
		/// response. Any MCCHM opened by a case is disconnected only after that write.
		/// </summary>
		private void ProcessRequestData(HttpListenerRequest request, HttpListenerResponse response)
		{
			string responseString = "";
			MCCHM mchm = null;
			MCCOCSharedMemory mcOC = null;

			NameValueCollection command = request.QueryString;
			// Paths are matched exactly, case included, so "/Info" falls to the 404 default.
			switch (request.Url.LocalPath)
			{
				// /debug is answered exactly like an unknown path.
				case "/debug":
					responseString = sendError(ERR_UNKNOWN_COMMAND);
					setResponseStatus(response, HttpStatusCode.NotFound, responseString);
					break;

				case "/mcchm":
					try
					{
						// Every read opens a new MCCHM. SharedMemoryNotFound maps to 503, and
						// other failures map to 500.
						mchm = new MCCHM();
						XmlSerializer serializer = new XmlSerializer(typeof(MCCHM));
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						serializer.Serialize(xw, mchm);
						xw.Close();
						ms.Close();
						// GetBuffer returns the whole internal buffer, which can be longer than
						// the written data. formatResponse cuts the text down to the span from the
						// first '<' to the last '>'.
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;

				case "/mcchmheader":
					try
					{
						mchm = new MCCHM();
						// Only the Header part of the snapshot is serialized here.
						XmlSerializer serializer = new XmlSerializer(typeof(MCCHMHeader));
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						serializer.Serialize(xw, mchm.Header);
						xw.Close();
						ms.Close();
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;

				case "/ocov":
					try
					{
						// In monitor-only mode the request gets 403 before any shared memory is
						// opened.
						if (Settings.Default.MonitorOnly)
						{
							responseString = sendError(ERR_ACCESS_DENIED);
							setResponseStatus(response, HttpStatusCode.Forbidden, responseString);
						}
						else
						{
							mchm = new MCCHM();
							// The list is copied into a wrapper object so that the serialized XML
							// has a single root element.
							MCCHMOCOVEntries offsetControlEntries = new MCCHMOCOVEntries();
							offsetControlEntries.OCOVEntries = mchm.OCOVEntries;
							XmlSerializer serializer = new XmlSerializer(typeof(MCCHMOCOVEntries));
							MemoryStream ms = new MemoryStream();
							XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
							serializer.Serialize(xw, offsetControlEntries);
							xw.Close();
							ms.Close();
							responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
							responseString = formatResponse(responseString);
						}
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;

				case "/monitor":
					try
					{
						mchm = new MCCHM();
						MCCHMMonitorEntries monitorEntries = new MCCHMMonitorEntries();
						monitorEntries.MonitorEntries = mchm.MonitorEntries;
						XmlSerializer serializer = new XmlSerializer(typeof(MCCHMMonitorEntries));
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						serializer.Serialize(xw, monitorEntries);
						xw.Close();
						ms.Close();
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;

				case "/info":
					try
					{
						mchm = new MCCHM();
						MCCHMInfoEntries infoEntries = new MCCHMInfoEntries();
						infoEntries.InfoEntries = mchm.InfoEntries;
						XmlSerializer serializer = new XmlSerializer(typeof(MCCHMInfoEntries));
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						serializer.Serialize(xw, infoEntries);
						xw.Close();
						ms.Close();
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						// In this case both SharedMemoryNotFound and every other failure are
						// answered with 503.
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					break;

				case "/draminfo":
					try
					{
						mchm = new MCCHM();
						MCCHMDRAMEntries dramEntries = new MCCHMDRAMEntries();
						dramEntries.DRAMEntries = mchm.DRAMEntries;
						XmlSerializer serializer = new XmlSerializer(typeof(MCCHMDRAMEntries));
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						serializer.Serialize(xw, dramEntries);
						xw.Close();
						ms.Close();
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;

				case "/allinfo":
					try
					{
						mchm = new MCCHM();
						MemoryStream ms = new MemoryStream();
						XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
						// Builds <AllInfoEntries> by hand and serializes the info entries and then
						// the DRAM entries inside it, so both sets arrive in one document.
						xw.WriteStartDocument();
						xw.WriteStartElement("AllInfoEntries");
						XmlSerializer serializer;
						MCCHMInfoEntries infoEntries = new MCCHMInfoEntries();
						infoEntries.InfoEntries = mchm.InfoEntries;
						serializer = new XmlSerializer(typeof(MCCHMInfoEntries));
						serializer.Serialize(xw, infoEntries);
						MCCHMDRAMEntries dramEntries = new MCCHMDRAMEntries();
						dramEntries.DRAMEntries = mchm.DRAMEntries;
						serializer = new XmlSerializer(typeof(MCCHMDRAMEntries));
						serializer.Serialize(xw, dramEntries);
						xw.WriteEndElement();
						xw.Close();
						ms.Close();
						responseString = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
						responseString = formatResponse(responseString);
					}
					catch (SharedMemoryNotFound ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseString);
					}
					catch (Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;
				
				case "/startcchost":
				{
					try
					{
						// If the snapshot opens, the host program is taken to be running. Only
						// SharedMemoryNotFound triggers a launch. The replies here are plain text,
						// not XML.
						mchm = new MCCHM();
						responseString = COMMANDCENTER_RUNNING;
					}
					catch(SharedMemoryNotFound)
					{
						if(launchControlCenter())
						{
							responseString = COMMANDCENTER_STARTING;
						}
						else
						{
							responseString = COMMANDCENTER_ERROR_STARTING;
							setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
						}
					}
					catch(Exception ex)
					{
						responseString = sendError(ex);
						setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
					}
					break;
				}
				case "/applyOCOV":
					{
						// The break leaves the switch, so the shared tail still sends the 403
						// body.
						if (Settings.Default.MonitorOnly)
						{
							responseString = sendError(ERR_ACCESS_DENIED);
							setResponseStatus(response, HttpStatusCode.Forbidden, responseString);
							break;
						}
						try
						{
							mcOC = new MCCOCSharedMemory();

							if (mcOC == null)
							{
								responseString = sendMessage(PROCESS_ABORTED);
								setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
							}
							else
							{
								bool readingFVB = false;

								// The body is read in full and parsed as form-encoded pairs, for
								// example "o_12=1.25".
								string body = new System.IO.StreamReader(request.InputStream).ReadToEnd();
								MCCRSLogger.LogMessage(request.RemoteEndPoint.ToString() + " Apply OC/OV: " + body);
								NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(body);

								// An empty body gets 400 and an <info> body. This break leaves the
								// switch before clearStatus below is reached.
								if(parameters.Count < 1) //no valid request, return error
								{
									responseString = sendMessage(ERR_EMPTY_POST_REQUEST);
									setResponseStatus(response, HttpStatusCode.BadRequest, responseString);
									break;
								}

								for(int i = 0; i < parameters.Count; ++i)
								{
									string key = parameters.GetKey(i);
									// The first two characters are dropped, so key "o_12" gives
									// entry 12. The value is parsed with the invariant culture, so
									// "1.25" means the same on every host locale. A key under two
									// characters, or one that is not a number, throws and is
									// answered with 500 before CommitChanges runs.
									string newkey = key.Substring(2, key.Length - 2); //strip the o_ or v_ from the key.

									// When the FVB read entry is among the keys, a successful
									// result sends an empty body instead of a message.
									if(Int32.Parse(newkey) == (Int32) MCCOCSharedMemoryEntry.OC_READ_FVB_VOLTAGE)
										readingFVB = true;

									mcOC.SetEntryValue(Int32.Parse(newkey), float.Parse(parameters.GetValues(i)[0], System.Globalization.CultureInfo.InvariantCulture));
								}
								// All values are set before a single commit, and the memory is
								// reloaded before polling starts.
								mcOC.CommitChanges();

								mcOC.LoadSharedMemory();
								responseString = sendMessage(UNKNOWN_STATE);
								
								// Polls up to eight times, and the finally block sleeps one second
								// after every attempt, including the one that finds a result. A
								// result on the third poll therefore takes about three seconds.
								// Setting i to 99 ends the for loop, because break only leaves the
								// inner switch. Any other status keeps the UNKNOWN_STATE message.
								for (int i = 0; i < 8; ++i)
								{
									try
									{
										uint status = mcOC.getUpdatedStatus();
										mcOC.LoadSharedMemory();
										switch (status)
										{
											case (uint)MCCOCSharedMemStatusMsg.PELRAVEL_SET_DONE:
												if (readingFVB)
													responseString = "";
												else
													responseString = sendMessage(SETTINGS_SUCCESSFUL);
												i = 99;
												break;
											case (uint)MCCOCSharedMemStatusMsg.PELRAVEL_SET_FAIL:
												responseString = sendMessage(SETTINGS_FAILED);
												i = 99;
												break;
											case (uint)MCCOCSharedMemStatusMsg.PELRAVEL_SET_DONE_RESET:
												responseString = sendMessage(SETTINGS_SUCCESSFUL_RESTART);
												i = 99;
												break;
										}
									}
									catch (Exception e)
									{
										// A failed poll sets 500 and its message, but polling goes
										// on. A later result replaces the body while the 500
										// status stays.
										responseString = sendMessage(e.Message);
										setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
									}
									finally
									{
										Thread.Sleep(1000);
									}
								}
							}
						}
						catch (Exception ex)
						{
							responseString = sendError(ex);
							setResponseStatus(response, HttpStatusCode.InternalServerError, responseString);
						}
						if (mcOC != null)
						{
							// Runs after both success and failure of the update, provided the
							// shared memory object was created.
							mcOC.clearStatus();
						}
					}
					break;

				case "/PLAY":
					// Navigation and media paths are passed unchanged to function.exe; see
					// processMediaCommand.
					responseString = processMediaCommand("/PLAY");
					break;

				case "/STOP":
					responseString = processMediaCommand("/STOP");
					break;
				
				case "/PAUSE":
					responseString = processMediaCommand("/PAUSE");
					break;
				
				case "/PREVIOUSSECTION":
					responseString = processMediaCommand("/PREVIOUSSECTION");
					break;
				
				case "/NEXTSECTION":
					responseString = processMediaCommand("/NEXTSECTION");
					break;
				
				case "/VOLUMEUP":
					responseString = processMediaCommand("/VOLUMEUP");
					break;
				
				case "/VOLUMEDOWN":
					responseString = processMediaCommand("/VOLUMEDOWN");
					break;
				
				case "/MUTE":
					responseString = processMediaCommand("/MUTE");
					break;
				
				case "/REPEAT":
					responseString = processMediaCommand("/REPEAT");
					break;
				
				case "/SHUFFLE":
					responseString = processMediaCommand("/SHUFFLE");
					break;

				case "/UP":
					responseString = processMediaCommand("/UP");
					break;

				case "/DOWN":
					responseString = processMediaCommand("/DOWN");
					break;

				case "/LEFT":
					responseString = processMediaCommand("/LEFT");
					break;

				case "/RIGHT":
					responseString = processMediaCommand("/RIGHT");
					break;

				case "/ENTER":
					responseString = processMediaCommand("/ENTER");
					break;

				case "/BACK":
					responseString = processMediaCommand("/BACK");
					break;

				case "/OPENMEDIACENTER":
					responseString = processMediaCommand("/OPENMEDIACENTER");
					break;

				case "/SHUTDOWN":
					// Shutdown, reboot and CMOS clear are refused with 403 in monitor-only mode.
					if (Settings.Default.MonitorOnly)
					{
						responseString = sendError(ERR_ACCESS_DENIED);
						setResponseStatus(response, HttpStatusCode.Forbidden, responseString);
						break;
					}
					responseString = processMediaCommand("/SHUTDOWN");
					break;

				case "/REBOOT":
					if (Settings.Default.MonitorOnly)
					{
						responseString = sendError(ERR_ACCESS_DENIED);
						setResponseStatus(response, HttpStatusCode.Forbidden, responseString);
						break;
					}
					responseString = processMediaCommand("/REBOOT");
					break;
				
				case "/CLEARCMOS":
					if (Settings.Default.MonitorOnly)
					{
						responseString = sendError(ERR_ACCESS_DENIED);
						setResponseStatus(response, HttpStatusCode.Forbidden, responseString);
						break;
					}
					responseString = processMediaCommand("/CLEARCMOS");
					break;
				
				default:
					// Any other path gets 404 with an ERR_UNKNOWN_COMMAND error body.
					responseString = sendError(ERR_UNKNOWN_COMMAND);
					setResponseStatus(response, HttpStatusCode.NotFound, responseString);
					break;
			}
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
			// Setting ContentLength64 before the write sends the body with a fixed length.
			response.ContentLength64 = buffer.Length;
			System.IO.Stream output = response.OutputStream;
			output.Write(buffer, 0, buffer.Length);
			output.Close();
			response.Close();
			if (mchm != null)
			{
				// The snapshot is released only after the response has been sent, whichever case
				// opened it.
				mchm.Disconnect();
				mchm = null;
			}
		}

		/// <summary>
		/// Searches the current profile's globally open ports for the fixed rule name. The same
		/// port means nothing to do, a different port is updated in place, and no match adds a new
		/// TCP entry. Every failure is logged and swallowed.
		/// </summary>
		private void OpenFirewall(int port)
		{
			try
			{
				string subKey = "PELRAVEL Command Center Remote Server";

				NetFwTypeLib.INetFwMgr firewallManager = (NetFwTypeLib.INetFwMgr)getFWInstance("INetFwMgr");

				if (firewallManager == null)
					return;

				NetFwTypeLib.INetFwPolicy firewallPolicy = firewallManager.LocalPolicy;
				NetFwTypeLib.INetFwProfile currentFirewallProfile = firewallPolicy.CurrentProfile;

				firewallManager = null;
				firewallPolicy = null;

				NetFwTypeLib.INetFwOpenPorts openPorts = currentFirewallProfile.GloballyOpenPorts;

				foreach (NetFwTypeLib.INetFwOpenPort port1 in openPorts)
				{
					// Matching is by name only, and the first entry with that name is the one
					// changed.
					if (port1.Name == subKey)
					{
						if (port1.Port == port)
						{
							MCCRSLogger.LogMessage("Firewall exception for port number " + port.ToString() + " already exists");
							return;
						}

						port1.Port = port;
						MCCRSLogger.LogMessage("Firewall exception port number updated to port " + port.ToString());
						return;
					}
				}

				// If getFWInstance returns null, the next line throws, and the catch below logs
				// it.
				NetFwTypeLib.INetFwOpenPort newPort = (NetFwTypeLib.INetFwOpenPort)getFWInstance("INetOpenPort");

				newPort.Port = port;
				newPort.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
				newPort.Name = subKey;

				openPorts.Add(newPort);
				MCCRSLogger.LogMessage("Firewall exception created for port number " + port.ToString());

				openPorts = null;
			}
			catch (Exception ex)
			{
				MCCRSLogger.LogError(ex);
			}
		}

		/// <summary>
		/// Maps one of three fixed names to a hard-coded COM class id and creates an instance. An
		/// unknown name returns null, and a creation failure is logged and also returns null.
		/// </summary>
		private Object getFWInstance(String typeName)
		{
			try
			{
				if (typeName == "INetFwMgr")
				{
					Type openAppType =
						Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
					return Activator.CreateInstance(openAppType);
				}
				else if (typeName == "INetAuthApp")
				{
					Type openAppType =
						Type.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
					return Activator.CreateInstance(openAppType);
				}
				else if (typeName == "INetOpenPort")
				{
					Type openAppType =
						Type.GetTypeFromCLSID(new Guid("{0CA545C6-37AD-4A6C-BF92-9F7610067EF5}"));
					return Activator.CreateInstance(openAppType);
				}
				else
					return null;
			}
			catch (Exception ex)
			{
				MCCRSLogger.LogMessage("Could not create firewall object instance: " + typeName);
				MCCRSLogger.LogError(ex);
				return null;
			}
		}

		private string formatResponse(String responseString)
		{
			responseString = responseString.Substring(responseString.IndexOf('<'));
			return responseString.Substring(0, responseString.LastIndexOf('>')+1);
		}

		private void setResponseStatus(HttpListenerResponse response, HttpStatusCode statusCode, string description)
		{
			response.StatusCode = (int)statusCode;
			// The status description carries the whole XML message text, not a short phrase.
			response.StatusDescription = description;
		}

		/// <summary>
		/// Builds &lt;?xml ...?&gt;&lt;error&gt;&lt;message&gt;…&lt;/message&gt;&lt;/error&gt;,
		/// adding an innerMessage element when the exception has an inner one; deeper inner
		/// exceptions are left out. The reader is set to detect the encoding, so a byte-order mark
		/// is consumed and the string starts with "&lt;?xml".
		/// </summary>
		private string sendError(Exception e)
		{
			MemoryStream memStream = new MemoryStream();
			XmlTextWriter xmlWriter =
				new XmlTextWriter(memStream, System.Text.Encoding.UTF8);

			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("error");
			xmlWriter.WriteElementString("message", e.Message);
			if (e.InnerException != null)
				xmlWriter.WriteElementString("innerMessage", e.InnerException.Message);
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			StreamReader memreader = new StreamReader(memStream, System.Text.Encoding.UTF8, true);
			memStream.Seek(0, SeekOrigin.Begin);
			return memreader.ReadToEnd();
		}

		/// <summary>
		/// Same shape as the overload above, with a plain message and no innerMessage element.
		/// </summary>
		private string sendError(string errorMessage)
		{
			MemoryStream memStream = new MemoryStream();
			XmlTextWriter xmlWriter =
				new XmlTextWriter(memStream, System.Text.Encoding.UTF8);

			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("error");
			xmlWriter.WriteElementString("message", errorMessage);
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			StreamReader memreader = new StreamReader(memStream, System.Text.Encoding.UTF8, true);
			memStream.Seek(0, SeekOrigin.Begin);
			return memreader.ReadToEnd();
		}

		/// <summary>
		/// Same shape, with root element &lt;info&gt;; used for outcomes that are not failures.
		/// </summary>
		private string sendMessage(string message)
		{
			MemoryStream memStream = new MemoryStream();
			XmlTextWriter xmlWriter =
				new XmlTextWriter(memStream, System.Text.Encoding.UTF8);

			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("info");
			xmlWriter.WriteElementString("message", message);
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			StreamReader memreader = new StreamReader(memStream, System.Text.Encoding.UTF8, true);
			memStream.Seek(0, SeekOrigin.Begin);
			return memreader.ReadToEnd();
		}

		/// <summary>
		/// Under HardwareMonitorEntry elements, replaces "°C" with "C" in the srcUnits and
		/// localizedSrcUnits elements and "," with "." in data, so "45,5" becomes "45.5". Input
		/// that fails to parse is returned unchanged.
		/// </summary>
		private string normalizeXML(string XML)
		{
			try
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.LoadXml(XML);
				XmlNodeList nodes = xdoc.SelectNodes("descendant::HardwareMonitorEntry/srcUnits");
				replaceInnerXMLText(nodes, "°C", "C");
				nodes = xdoc.SelectNodes("descendant::HardwareMonitorEntry/localizedSrcUnits");
				replaceInnerXMLText(nodes, "°C", "C");
				nodes = xdoc.SelectNodes("descendant::HardwareMonitorEntry/data");
				replaceInnerXMLText(nodes, ",", ".");
				return xdoc.OuterXml;
			}
			catch
			{
				return XML;
			}
		}

		private void replaceInnerXMLText(XmlNodeList nodes, string find, string replace)
		{
			// Only nodes that contain the search text are rewritten, and every occurrence in such
			// a node is replaced.
			foreach (XmlNode node in nodes)
			{
				if (node.InnerText.Contains(find))
					node.InnerText = node.InnerText.Replace(find, replace);
			}
		}

		/// <summary>
		/// Starts function.exe with the path, such as "/MUTE", as its argument and does not wait
		/// for it. Success means only that the process started. A failure returns an error body,
		/// but the status stays 200.
		/// </summary>
		private string processMediaCommand(string command)
		{
			try
			{
				Process.Start("function.exe", command);
				return sendMessage(COMMAND_PROCESSED);
			}
			catch(Exception ex)
			{
				return sendError(ex);
			}
		}

		/// <summary>
		/// Takes the folder from the WorkDir registry value, or falls back to a folder under
		/// Program Files, and starts ControlCenter.exe there. Any failure, such as a missing
		/// WorkDir value making ToString throw, is logged and returns false.
		/// </summary>
		private bool launchControlCenter()
		{
			try
			{
				string ccPath;
				Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey ccKey = hklm.OpenSubKey("SOFTWARE\\PELRAVEL\\ControlCenter");
				if(ccKey != null)
				{
					ccPath = ccKey.GetValue("WorkDir").ToString();
					ccKey.Close();
				}
				else
				{
					// A pointer size of 8 means a 64-bit process. PROCESSOR_ARCHITEW6432 being set
					// means a 32-bit process on 64-bit Windows. Either case uses the
					// ProgramFiles(x86) folder.
					if (IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
						ccPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
					else
						ccPath = Environment.GetEnvironmentVariable("ProgramFiles");

					ccPath += @"\PELRAVEL\ControlCenter";
				}

				ProcessStartInfo startInfo = new ProcessStartInfo(ccPath + @"\ControlCenter.exe");
				// The working directory is set to the program's own folder, so files it opens by
				// relative path are found there.
				startInfo.WorkingDirectory = ccPath;
				Process.Start(startInfo);
				return true;
			}
			catch (Exception ex)
			{
				MCCRSLogger.LogError(ex);
				return false;
			}
		}
	}
}
