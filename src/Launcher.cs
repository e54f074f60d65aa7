using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace VEO_WebLauncher
{
	public class Launcher
	{
		const string BaseUri = "http://localhost:8084/";
		private const int MaxRetries = 5;
		/// <summary>
		/// Milliseconds between port checks, so five retries wait at most 60 seconds.
		/// </summary>
		private const int RetryInterval = 12000;

        private const int ATTACH_PARENT_PROCESS = -1;
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

		[STAThread]
		public static void Main(string[] args)
		{
            // Lets Console output appear in the console that launched this program, if there is
            // one.
            AttachConsole(ATTACH_PARENT_PROCESS);
            
			if (args.Length > 0) {
				var command = args[0].Split('/')[2].ToLower();
				
				switch (command) {
					case "veo_launcher" : VEOLauncherCommand(args); break;
					case "veo_link":
                        VEOLinkCommand(args);
						break;
					default :
						MessageBox.Show(string.Format("This is an Invalid VEO URL: {0}", args[0]));
						break;
				}
			} else {
				MessageBox.Show("No VEO URL Defined");
			}
		}

		public static void VEOLauncherCommand(string[] args) {
			var urlparams = args[0].Split(new[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
			var veocommand = urlparams[2].ToLower();
			
			var processargs = "";
			
			// Only a URL with both user and firm adds arguments; any other count starts VEO bare.
			if (urlparams.Count() == 5) {
				var arg_user = SanitizeArgument(urlparams[3]);
				var arg_firm = SanitizeArgument(urlparams[4]);
				processargs = "\"-user=" + arg_user + "\" \"-firm=" + arg_firm + '"';
			}
			
			switch (veocommand) {
				case "startveo" :
				
					if (urlparams.Count() == 5) {
						StartProcess("VEO.exe",processargs);
						break;
					}
					StartProcess("VEO.exe");
					break;
				case "focusveo" : SwitchToProcess("VEO"); break;
				default : MessageBox.Show(veocommand + " is not a Valid VEO Launcher Command"); break;
			}
		}
		
		public static void VEOLinkCommand(string[] args) {
			var urlparams = args[0].Split(new[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < urlparams.Count(); i++)
            {
                Console.WriteLine(urlparams[i]);
            }

			string veopath ="";
			string setuser = "";
            if (urlparams.Count() == 5)
            {
                veopath = BaseUri + urlparams[1] + "/" + urlparams[4];
                var arg_user = SanitizeArgument(urlparams[2]);
                var arg_firm = SanitizeArgument(urlparams[3]);
                setuser = " \"-user=" + arg_user + "\" \"-firm=" + arg_firm + '"';
            } else
            {
                veopath = args[0].Replace("veo://", BaseUri);
            }

            var delayseconds = RetryInterval / 1000;

			// An already running VEO is reused, and the user and firm are then not passed to it.
			if (!GetProcess("VEO").Any()) {
                // start the Veo Flex App
                if (urlparams.Count() == 5)
                {
                    Console.WriteLine(setuser);
                    StartProcess("VEO.exe",setuser);
                }
                else
                {
                    StartProcess("VEO.exe");
                }
            }

            // Wait for the Port to be available
            for (var i = 0; !CheckLocalTcpSocket(8084) && i < MaxRetries; i++)
            {
                Console.WriteLine("VEO Port Not Available will retry again in {0} seconds, {1}/{2} retries left", delayseconds, i, MaxRetries);
                Thread.Sleep(RetryInterval);
            }
			
            Console.WriteLine("Sending Request to VEO: {0}", veopath);
            SendSimpleRequest(veopath);
		}

		// Switch to an already Open application
		public static void SwitchToProcess(string appName) {
			var processes = GetProcess(appName).ToList();
			foreach (Process p in processes) {
				IntPtr handle = p.MainWindowHandle;
				// A minimized window is restored first so that bringing it forward makes it
				// visible.
				if (IsIconic(handle)) ShowWindowAsync(handle, SW_RESTORE);
				SetForegroundWindow(handle);
			}
		}
		// Return the Instance of a Process by process name
		public static IEnumerable<Process> GetProcess(string appName) {
			// ProcessName omits the ".exe" extension, so "VEO" matches VEO.exe.
			return Process.GetProcesses().Where (p => p.ProcessName == appName);
		}
		
		// Start a Process
		public static bool StartProcess(string appFilename) {
			var newprocess = new Process();
			// The program is resolved next to this launcher's assembly, not through PATH or the
			// working directory.
			newprocess.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + appFilename;
			Console.WriteLine("Starting Process: " + newprocess.StartInfo.FileName);
			return newprocess.Start();
		}

        public static bool StartProcess(string appFilename, string args)
        {
            var newprocess = new Process()
            {
                StartInfo =
                {
                    FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + appFilename,
                    Arguments = args
                }
            };
            Console.WriteLine("Starting Process: " + newprocess.StartInfo.FileName);
            return newprocess.Start();
        }

		/// <summary>
		/// Main runs no message loop, so this pumps messages for a fixed five seconds to let the
		/// STA-thread WebBrowser carry out the navigation; it does not wait for the page to finish
		/// loading.
		/// </summary>
		public static void SendSimpleRequest(string requesturi) {
			var webbrowser = new WebBrowser();
			webbrowser.Navigate(requesturi);
			var until = DateTime.Now.AddMilliseconds(5000);
			while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
		}
		
		/// <summary>
		/// Fetches the URL twice, first with WebClient and then with WebRequest, blocking on a
		/// console line in between; returns true only if both succeed, and logs failures instead of
		/// throwing.
		/// </summary>
		public static bool SendWebRequest(string baseurl, string message) {
			try {
				Console.WriteLine("Sending Veo Web Command via WebClient: " + baseurl);
				using (var webClient = new WebClient())
					Console.WriteLine(webClient.DownloadString(baseurl));
				Console.ReadLine();
				
				Console.WriteLine("Sending Veo Web Command via WebRequest: " + baseurl);
				var request = WebRequest.Create(baseurl);
                request.Method = "GET";
			    using (var response = request.GetResponse()) {

					Console.WriteLine(((HttpWebResponse)response).StatusDescription);

					using (var content = new StreamReader(response.GetResponseStream()))
						Console.WriteLine(content.ReadToEnd());
				}
				return true;
			}
			catch (WebException webex) {
				LogWebException(webex);
				return false;
			}
			catch (Exception ex) {
				Console.WriteLine("Unhandled Exception in VEO_WebLauncher.exe: ");
				Console.WriteLine(ex.Message);
				return false;
			}
		}
		
		/// <summary>
		/// A completed connect means something is listening on that local port; any exception
		/// counts as not available.
		/// </summary>
		private static bool CheckLocalTcpSocket(Int32 port)
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                    tcp.Connect(IPAddress.Parse("127.0.0.1"), port);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
		
		private static void LogWebException(WebException webex) {
			Console.WriteLine("A WebException has occured:");
			Console.WriteLine(webex.ToString());
			// Only protocol errors carry an HTTP response, so the cast to HttpWebResponse is
			// limited to that status.
			if (webex.Status == WebExceptionStatus.ProtocolError) {
				Console.Write("The server returned protocol error ");
				var r = (HttpWebResponse)webex.Response;
				Console.WriteLine((int)r.StatusCode + " - " + r.StatusCode);
			}
		}

		// Keep a URL value from breaking out of its command line argument
		private static string SanitizeArgument(string value) {
			if (string.IsNullOrEmpty(value)) return value;
			var stripped = value.Replace("\"", "");
			// Quotes are removed so the value cannot close its argument early. Trailing
			// backslashes are then doubled because Windows argument parsing would read one before
			// the closing quote as an escape: "ab\" becomes "ab\\", which parses back to ab\. Null
			// or empty input is returned unchanged.
			var trailing = stripped.Length - stripped.TrimEnd('\\').Length;
			return stripped + new string('\\', trailing);
		}
	}
}
