/*
 * Tests for Launcher that run its Main, StartProcess, SendWebRequest and GetProcess against a
 * VEO.exe beside the launcher assembly, which listens on port 8084 and writes VEO.log. The
 * constructor and Dispose kill every running VEO process, so each test starts and ends without
 * one. Console output is captured by swapping Console.Out. Tests that need VEO running start it
 * and then poll its port before reading the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VEO_WebLauncher.Tests
{
	// One class, so that the tests that share port 8084 and the VEO stand-in run one at a time.
	public class LauncherTests : IDisposable
	{
		const string Page = "http://localhost:8084/veo_link/page";
		/// <summary>
		/// VEO.exe, VEO_WebLauncher.exe and VEO.log are all looked for in the directory of the
		/// assembly that holds Launcher.
		/// </summary>
		static readonly string Folder = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
		static readonly string Log = Path.Combine(Folder, "VEO.log");

		/// <summary>
		/// Killing leftover VEO processes first lets the log be deleted, so WaitForVeo reads only
		/// this test's log.
		/// </summary>
		public LauncherTests() { Dispose(); File.Delete(Log); }

		public void Dispose() {
			foreach (var veo in Launcher.GetProcess("VEO")) { veo.Kill(); veo.WaitForExit(); }
		}

		// Waits until the VEO stand-in answers on its port, then gives its log.
		static string WaitForVeo() {
			// Up to 50 tries 100 ms apart, about five seconds; the log is read even if the port
			// never answers, and File.ReadAllText throws if it was never written.
			for (var i = 0; i < 50; i++) {
				try { new TcpClient("localhost", 8084).Close(); break; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			return File.ReadAllText(Log);
		}

		static string Output(Action run) {
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			// The finally puts the real console back even when run throws, so later tests do not
			// write into a dropped writer.
			try { run(); } finally { Console.SetOut(console); }
			return output.ToString();
		}

		[Theory]
		[InlineData]
		[InlineData("veo://elsewhere/page")]
		[InlineData("veo://veo_launcher/stopveo")]
		public void BadLinkShowsOneMessageBoxAndStartsNothing(params string[] args) {
			// The timer ticks only while Main pumps messages, such as while a message box is open.
			// Each tick closes and counts every open form, so a second box would raise the count
			// above one.
			var boxes = 0;
			var timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += (sender, e) => {
				foreach (var box in Application.OpenForms.Cast<Form>().ToList()) { boxes++; box.Close(); }
			};
			timer.Start();
			Launcher.Main(args);
			timer.Stop();
			Assert.Equal(1, boxes);
			Assert.Empty(Launcher.GetProcess("VEO"));
		}

		[Theory]
		[InlineData("veo://veo_launcher/startveo", "started:\n")]
		[InlineData("veo://veo_launcher/startveo/al\"ice/acme\\", "started: [-user=alice] [-firm=acme\\]\n")]
		public void StartveoStartsVeoBesideTheLauncher(string link, string log) {
			Launcher.Main(new[] { link });
			Assert.Equal(log, WaitForVeo());
		}

		[Fact]
		public void FocusveoBringsRunningVeoToTheFront() {
			Launcher.StartProcess("VEO.exe");
			// Runs the launcher as its own process under mono and reads its standard error, where
			// the window calls are expected with a zero handle.
			var launcher = Process.Start(new ProcessStartInfo(
				"mono", "\"" + Path.Combine(Folder, "VEO_WebLauncher.exe") + "\" veo://veo_launcher/focusveo") {
				UseShellExecute = false, RedirectStandardError = true });
			var calls = launcher.StandardError.ReadToEnd();
			Assert.Contains("IsIconic(0x0)", calls);
			Assert.Contains("SetForegroundWindow(0x0)", calls);
		}

		[Fact]
		public void VeoLinkStartsVeoWithUserAndFirmThenSendsThePage() {
			// the browser control navigates only while messages are pumped, which a timer's ticks show
			var ticks = 0;
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) => ticks++;
			timer.Start();
			var output = Output(() => Launcher.Main(new[] { "veo://veo_link/alice/acme/page" }));
			timer.Stop();
			Assert.NotEqual(0, ticks);
			Assert.Contains("Sending Request to VEO: " + Page, output);
			Assert.Equal("started: [-user=alice] [-firm=acme]\n", WaitForVeo());
		}

		[Fact]
		public void VeoLinkWithVeoRunningStartsNoOtherAndSendsTheLinkAsItIs() {
			Launcher.StartProcess("VEO.exe");
			WaitForVeo();
			var output = Output(() => Launcher.Main(new[] { "veo://veo_link/other" }));
			Assert.Contains("Sending Request to VEO: http://localhost:8084/veo_link/other", output);
			// The log still holds only the line from the first start, so the link opened no second
			// VEO with arguments.
			Assert.Equal("started:\n", WaitForVeo());
		}

		[Fact]
		public void SendWebRequestPrintsVeosAnswerTwice() {
			Launcher.StartProcess("VEO.exe");
			WaitForVeo();
			// One empty line of input, so a console read made by SendWebRequest returns at once.
			Console.SetIn(new StringReader("\n"));
			var sent = false;
			var output = Output(() => sent = Launcher.SendWebRequest(Page, null));
			Assert.True(sent);
			// Splitting on the phrase gives one more piece than it has occurrences: three pieces
			// mean two answers.
			Assert.Equal(2, output.Split(new[] { "VEO stand-in got /veo_link/page" }, StringSplitOptions.None).Length - 1);
			Assert.Contains("OK", output);
		}

		[Fact]
		public void SendWebRequestReturnsFalseWhenNothingAnswers() {
			var sent = true;
			var output = Output(() => sent = Launcher.SendWebRequest(Page, null));
			Assert.False(sent);
			Assert.Contains("A WebException has occured:", output);
		}

		[Fact]
		public void SendWebRequestLogsTheStatusOfAProtocolError() {
			// A listener that answers a single request with 404 makes SendWebRequest meet a
			// protocol error.
			var server = new HttpListener();
			server.Prefixes.Add("http://localhost:8084/");
			server.Start();
			server.BeginGetContext(answer => {
				var context = server.EndGetContext(answer);
				context.Response.StatusCode = 404;
				context.Response.Close();
			}, null);
			var sent = true;
			var output = Output(() => sent = Launcher.SendWebRequest(Page, null));
			server.Close();
			Assert.False(sent);
			Assert.Contains("The server returned protocol error 404 - NotFound", output);
		}
	}
}
