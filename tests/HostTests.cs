/*
 * Runs the built host executable as a child process against the Backend HTTP bridge and checks it
 * from outside. Tests queue JSON commands through Send and read posted events with Next, which
 * drops events of other kinds until the wanted one arrives. Start waits for host_ready before
 * anything is sent. The page-call test instead builds a HostWindow in this process, pointing
 * LibFlowDesktop's endpoint, token and assets at a bridge started without a host.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The host runs as the backend starts it: the backend stand-in types commands into the bridge and
// collects the events that the host posts back.
public class HostTests
{
	private static readonly string Assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");

	[Fact]
	public void BadLaunchArgumentsEndWithExitCodeTwo()
	{
		using (Backend backend = new Backend())
		{
			// The first launch has no --token, the second points --assets at a folder that doesn't
			// exist; both must exit with code 2 within 20 s.
			foreach (string arguments in new[] { " --assets " + Assets, " --token t --assets " + Assets + "/missing" })
			{
				Process host = Process.Start(new ProcessStartInfo(Backend.HostPath, "--bridge " + backend.Url + arguments) { UseShellExecute = false });
				Assert.True(host.WaitForExit(20000));
				Assert.Equal(2, host.ExitCode);
			}
		}
	}

	[Fact]
	public void HostReadyReachesTheBridgeWithItsToken()
	{
		using (Backend backend = new Backend())
		{
			backend.StartHost(Assets);
			Dictionary<string, object> ready = Next(backend, "host_ready");
			Assert.Equal("stand-in", ready["runtimeVersion"]);
			Assert.True((int)ready["dpi"] > 0);
			Assert.EndsWith("pywebview", (string)ready["profile"]);
		}
	}

	[Fact]
	public void CommandLoopPassesOverNullAndUnknownCommands()
	{
		using (Backend backend = Start())
		{
			// The raw text null gives the host {"command":null}, the same reply as a timed-out
			// poll; with the unknown action dance after it, window_ready for the create shows the
			// loop went past both.
			backend.Commands.Add("null");
			Send(backend, "'dance'");
			Assert.Equal("", Send(backend, "'create'", "window_ready")["error"]);
		}
	}

	[Fact]
	public void FailingCommandPostsHostFailedAndTheHostGoesOn()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create'", "window_ready");
			// The capture has no path, so it fails; the error is the exception type and its
			// HResult joined by a colon, and the later inspect shows the host still answers.
			Assert.Equal("ArgumentException:-2147024809", Send(backend, "'capture'", "host_failed")["error"]);
			Send(backend, "'inspect'", "window_geometry");
		}
	}

	[Fact]
	public void CreateIsIdempotentPerIdAndReportsAMissingPage()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create','width':300", "window_ready");
			// Sent without waiting: commands run in order, so a width of 300 at the inspect shows
			// this second create for the same window was ignored.
			Send(backend, "'create','width':500");
			Assert.Equal(300, Send(backend, "'inspect'", "window_geometry")["width"]);
			Assert.Equal("Unknown", Send(backend, "'create','window':'terms','page':'missing.html'", "window_ready")["error"]);
		}
	}

	[Fact]
	public void ShowHideAndRestoreShowInInspect()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create'", "window_ready");
			// A created window starts hidden until show.
			Assert.Equal(false, Send(backend, "'inspect'", "window_geometry")["visible"]);
			Send(backend, "'show'");
			Assert.Equal(true, Send(backend, "'inspect'", "window_geometry")["visible"]);
			Send(backend, "'restore'");
			Send(backend, "'hide'");
			Dictionary<string, object> hidden = Send(backend, "'inspect'", "window_geometry");
			Assert.Equal(false, hidden["visible"]);
			Assert.Equal("Normal", hidden["state"]);
		}
	}

	[Fact]
	public void MoveAndResizeAreLogicalAndResizeBottomRightKeepsTheCorner()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create','x':10,'y':20", "window_ready");
			Send(backend, "'move','x':50,'y':60");
			Send(backend, "'resize','width':400,'height':300");
			Send(backend, "'resize_bottom_right','width':200,'height':100");
			Dictionary<string, object> geometry = Send(backend, "'inspect'", "window_geometry");
			// Move to (50,60) and resize to 400×300 put the corner at (450,360), so 200×100 from
			// there gives x = 250 and y = 260.
			Assert.Equal(new object[] { 250, 260, 200, 100 }, new[] { geometry["x"], geometry["y"], geometry["width"], geometry["height"] });
		}
	}

	[Fact]
	public void ScriptReachesThePageAsItsCaptureShows()
	{
		using (Backend backend = Start())
		{
			string before = Path.GetTempFileName(), after = Path.GetTempFileName();
			Send(backend, "'create','hidden':false", "window_ready");
			Assert.Equal(before, Send(backend, "'capture','path':" + LibFlowDesktop.Json.Serialize(before), "window_captured")["path"]);
			Send(backend, "'script','script':'document.title = 1'");
			Send(backend, "'capture','path':" + LibFlowDesktop.Json.Serialize(after), "window_captured");
			Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new ArraySegment<byte>(File.ReadAllBytes(after), 0, 4));
			Assert.NotEqual(File.ReadAllBytes(before), File.ReadAllBytes(after));
		}
	}

	[Fact]
	public void ClosingAWindowBringsFloatBackAndClosingFloatEndsTheHost()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create'", "window_ready");
			Send(backend, "'create','window':'workbench'", "window_ready");
			Assert.Equal("workbench", Send(backend, "'close','window':'workbench'", "window_closed")["window"]);
			// float was created hidden, so it is visible here only because closing workbench
			// reactivated it.
			Assert.Equal(true, Send(backend, "'inspect'", "window_geometry")["visible"]);
			Send(backend, "'close'");
			Assert.True(backend.Host.WaitForExit(20000));
			Assert.Equal(0, backend.Host.ExitCode);
		}
	}

	[Fact]
	public void ShutdownEndsTheHostWithExitCodeZero()
	{
		using (Backend backend = Start())
		{
			Send(backend, "'create','hidden':false", "window_ready");
			Send(backend, "'create','window':'workbench','hidden':false", "window_ready");
			Send(backend, "'shutdown'");
			Assert.True(backend.Host.WaitForExit(20000));
			Assert.Equal(0, backend.Host.ExitCode);
		}
	}

	// A page's call, delivered as the WebView2 stand-in delivers one, in a window of this process.
	[Fact]
	public void PageCallGetsTheBackendsAnswerOrTheErrorWhenTheBackendIsGone()
	{
		// The window belongs to the ui thread, so every later touch of it goes through Invoke.
		Backend backend = new Backend();
		LibFlowDesktop.Endpoint = backend.Url;
		LibFlowDesktop.Token = backend.Token;
		LibFlowDesktop.Assets = Assets;
		HostWindow window = null;
		ManualResetEvent started = new ManualResetEvent(false);
		Thread ui = new Thread(delegate()
		{
			window = new HostWindow("float", "LibFlow", "float.html", 300, 200, null, null);
			window.BeginWebView(false);
			started.Set();
			Application.Run(window);
		});
		ui.IsBackground = true;
		ui.Start();
		started.WaitOne();
		// The bridge echoes the call with "ok":true put first, so the result shows the method and
		// args that reached it; after Dispose the closed bridge makes the next result carry
		// "ok":false.
		Assert.Contains("{\"id\":7,\"result\":{\"ok\":true,\"method\":\"books.find\",\"args\":[\"x\",2]}}", Call(window, 7));
		backend.Dispose();
		Assert.Contains("\"ok\":false", Call(window, 8));
		window.Invoke(new Action(window.Close));
		ui.Join();
	}

	private static string Call(HostWindow window, int id)
	{
		// The WebView2 is the only control HostWindow adds, hence index 0.
		WebView2 view = (WebView2)window.Controls[0];
		window.Invoke(new Action(delegate { view.CoreWebView2.DeliverPageMessage("{\"id\":" + id + ",\"method\":\"books.find\",\"args\":[\"x\",2]}"); }));
		// Polls up to 100 times, sleeping 100 ms after each miss, about 10 s in all, because
		// started only means BeginWebView reached its first await.
		for (int tries = 0; tries < 100; tries++, Thread.Sleep(100))
		{
			string page = (string)window.Invoke(new Func<string>(() => view.Text));
			if (page.Contains("{\"id\":" + id + ",")) return page;
		}
		throw new TimeoutException("no answer to " + id);
	}

	private static Backend Start()
	{
		Backend backend = new Backend();
		backend.StartHost(Assets);
		Next(backend, "host_ready");
		return backend;
	}

	// Sends {"action": …} with the fields after it, written with ' for " here; then waits for the
	// event of the kind given, if any.
	private static Dictionary<string, object> Send(Backend backend, string fields, string kind = null)
	{
		// "'move','x':50" becomes {"action":"move","x":50}; every ' is replaced, including any
		// inside a value.
		backend.Commands.Add("{\"action\":" + fields.Replace('\'', '"') + "}");
		return kind == null ? null : Next(backend, kind);
	}

	private static Dictionary<string, object> Next(Backend backend, string kind)
	{
		// Each wait is up to 20 s per event, and events of other kinds are consumed and lost, so a
		// later Next can't find an earlier one.
		for (string line; backend.Events.TryTake(out line, 20000); )
		{
			Dictionary<string, object> posted = (Dictionary<string, object>)LibFlowDesktop.Json.DeserializeObject(line);
			if ((string)posted["kind"] == kind) return (Dictionary<string, object>)posted["payload"];
		}
		throw new TimeoutException("no " + kind);
	}
}
