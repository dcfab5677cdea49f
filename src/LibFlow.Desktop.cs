/*
 * Runs a desktop host that takes a bridge address, token and assets folder from the command line
 * and then serves a backend over HTTP. A background thread long-polls the bridge for commands and
 * hands each to a hidden UI-thread control, where `Execute` creates, moves, scripts or closes
 * `HostWindow` instances kept by id in `Windows`. Status reports travel the other way: `Event`
 * queues serialized bodies that a second background thread posts to the event path. `Rpc` makes
 * blocking calls to the backend. `HostApplicationContext` must exist before `Application.Run`,
 * because building it is what starts the polling.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class LibFlowDesktop
{
    /// <summary>
    /// Shared by all threads. The 4 * 1024 * 1024 limit caps JSON text at 4,194,304 characters. An
    /// oversized command lands in Poll's general catch, an oversized RPC result becomes an error
    /// reply, and an oversized event is silently dropped.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    /// <summary>
    /// Holds at most one entry per window id and is read and written without a lock.
    /// </summary>
    private static readonly Dictionary<string, HostWindow> Windows = new Dictionary<string, HostWindow>();
    /// <summary>
    /// Each item is an already serialized event body. The queue is locked on itself whenever it is
    /// touched.
    /// </summary>
    private static readonly Queue<byte[]> PendingEvents = new Queue<byte[]>();
    private static readonly AutoResetEvent EventAvailable = new AutoResetEvent(false);
    private static HostApplicationContext Context;
    internal static string Endpoint;
    internal static string Token;
    internal static string Assets;

    [STAThread]
    private static int Main(string[] args)
    {
        // Arguments are read as key and value pairs. A trailing key with no value is ignored, an
        // unknown key also skips the token after it, and when a key repeats the last value wins.
        for (int index = 0; index + 1 < args.Length; index += 2)
        {
            if (args[index] == "--bridge") Endpoint = args[index + 1];
            else if (args[index] == "--token") Token = args[index + 1];
            else if (args[index] == "--assets") Assets = args[index + 1];
        }
        // An absent `--assets` fails here too, because `Directory.Exists(null)` returns false.
        if (String.IsNullOrWhiteSpace(Endpoint) || String.IsNullOrWhiteSpace(Token) || !Directory.Exists(Assets))
        {
            return 2;
        }
        NativeMethods.EnablePerMonitorV2();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exceptions on the UI thread go to the handler below instead of ending the process. Only
        // the exception's type name and HResult are reported.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs eventArgs)
        {
            Event("host_failed", "", eventArgs.Exception.GetType().Name + ":" + eventArgs.Exception.HResult);
        };
        // The sender is a background thread, so it never keeps the process alive once
        // `Application.Run` returns.
        Thread eventSender = new Thread(SendPendingEvents);
        eventSender.IsBackground = true;
        eventSender.Name = "LibFlow desktop events";
        eventSender.Start();
        Context = new HostApplicationContext();
        string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
        Event(
            "host_ready",
            "",
            null,
            0,
            version,
            new Dictionary<string, object>
            {
                { "dpi", NativeMethods.GetSystemDpi() },
                { "profile", ProfileDirectory() }
            });
        // Blocks until `Quit` calls `ExitThread`.
        Application.Run(Context);
        return Environment.ExitCode;
    }

    internal static string ProfileDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pywebview");
    }

    /// <summary>
    /// Each GET waits up to 25 s for a command. A `WebException` (timeout or refusal) retries at
    /// once, `InvalidOperationException` ends polling for good, and any other failure pauses 250 ms
    /// before the next try.
    /// </summary>
    private static void Poll()
    {
        while (Context != null && !Context.Dispatcher.IsDisposed)
        {
            try
            {
                string payload = Get("/command", 25000);
                Dictionary<string, object> envelope = Json.DeserializeObject(payload) as Dictionary<string, object>;
                // A missing or null command means nothing is pending, so the loop polls again
                // straight away.
                if (envelope == null || !envelope.ContainsKey("command") || envelope["command"] == null) continue;
                Dictionary<string, object> command = envelope["command"] as Dictionary<string, object>;
                if (command != null) Context.Dispatch(command);
            }
            catch (WebException)
            {
            }
            catch (InvalidOperationException)
            {
                break;
            }
            catch
            {
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Create is idempotent per id and returns the live window if one exists. For example,
    /// `{window:"workbench"}` gives index.html at 1280x800, while the default "float" window gets
    /// float.html at 301x274. The window starts hidden unless the command sends `"hidden": false`.
    /// </summary>
    private static HostWindow Create(Dictionary<string, object> command)
    {
        string id = Text(command, "window", "float");
        HostWindow current;
        if (Windows.TryGetValue(id, out current) && !current.IsDisposed) return current;
        string page = Text(command, "page", id == "float" ? "float.html" : "index.html");
        string title = Text(command, "title", id == "workbench" ? "LibFlow 工作台" : id == "terms" ? "LibFlow 用户须知" : "LibFlow");
        int width = Number(command, "width", id == "float" ? 301 : 1280);
        int height = Number(command, "height", id == "float" ? 274 : 800);
        // x and y stay null when absent or not convertible, which leaves placement to
        // `HostWindow`.
        int? screenX = NullableNumber(command, "x");
        int? screenY = NullableNumber(command, "y");
        bool hidden = Boolean(command, "hidden", true);
        HostWindow window = new HostWindow(id, title, page, width, height, screenX, screenY);
        // Overwrites any disposed window still stored under the same id.
        Windows[id] = window;
        window.BeginWebView(hidden);
        return window;
    }

    /// <summary>
    /// Runs only on the UI thread, through Dispatch. Unknown actions, and commands for an unknown
    /// or disposed window, are silently ignored.
    /// </summary>
    private static void Execute(Dictionary<string, object> command)
    {
        string action = Text(command, "action", "");
        if (action == "shutdown") { Context.Quit(); return; }
        if (action == "create") { Create(command); return; }
        string id = Text(command, "window", "float");
        HostWindow window;
        if (!Windows.TryGetValue(id, out window) || window.IsDisposed) return;
        if (action == "show") window.ShowWindow();
        else if (action == "hide") window.HideWindow();
        else if (action == "restore") window.RestoreWindow();
        else if (action == "minimize") window.WindowState = FormWindowState.Minimized;
        else if (action == "maximize") window.MaximizeWindow();
        else if (action == "move") window.MoveLogical(Number(command, "x", 0), Number(command, "y", 0));
        else if (action == "resize") window.ResizeLogical(Number(command, "width", 1), Number(command, "height", 1));
        else if (action == "resize_bottom_right") window.ResizeBottomRightLogical(Number(command, "width", 1), Number(command, "height", 1));
        else if (action == "script") window.RunScript(Text(command, "script", ""));
        else if (action == "capture") window.CapturePreview(Text(command, "path", ""));
        else if (action == "inspect") window.ReportGeometry();
        else if (action == "close")
        {
            // The entry is removed before closing, so later commands for this id are ignored.
            // Closing the "float" window shuts down the whole host.
            Windows.Remove(id);
            window.CloseFromBackend();
            if (id == "float") Context.Quit();
        }
    }

    internal static void ActivateWindow(string id)
    {
        HostWindow window;
        if (Windows.TryGetValue(id, out window) && !window.IsDisposed) window.ShowWindow();
    }

    /// <summary>
    /// Sends the token header on every request. Timeout bounds both the wait for a response and the
    /// reading of it. A non-success status throws `WebException`, which Poll treats as a retry.
    /// </summary>
    private static string Get(string path, int timeout)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + path);
        request.Headers["X-LibFlow-Bridge"] = Token;
        request.Timeout = timeout;
        request.ReadWriteTimeout = timeout;
        request.KeepAlive = false;
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Blocks its caller for up to 650 s and never throws. Any failure becomes a JSON object with
    /// ok false, the exception type name and a fixed message. A successful response body is
    /// returned unparsed.
    /// </summary>
    internal static string Rpc(string method, object[] args)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + "/rpc");
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers["X-LibFlow-Bridge"] = Token;
            request.Timeout = 650000;
            request.ReadWriteTimeout = 650000;
            request.KeepAlive = false;
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(new { method = method, args = args }));
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception error)
        {
            return Json.Serialize(new { ok = false, type = error.GetType().Name, message = "桌面接口暂时不可用" });
        }
	}

	/// <summary>
	/// Never waits on the network; it only enqueues. A caller's `extra` dictionary is reused and
	/// changed: its window, error, handle and runtimeVersion keys are overwritten, and null id or
	/// error become "".
	/// </summary>
	internal static void Event(string kind, string id, string error = null, long handle = 0, string runtimeVersion = "", Dictionary<string, object> extra = null)
	{
		try
		{
			Dictionary<string, object> payload = extra ?? new Dictionary<string, object>();
			payload["window"] = id ?? "";
			payload["error"] = error ?? "";
			payload["handle"] = handle;
			payload["runtimeVersion"] = runtimeVersion ?? "";
			byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(new { kind = kind, payload = payload }));
			lock (PendingEvents) PendingEvents.Enqueue(body);
			EventAvailable.Set();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Sends events one at a time in the order they were queued and waits only when the queue is
	/// empty. A failed post is dropped, not retried.
	/// </summary>
	private static void SendPendingEvents()
	{
		while (true)
		{
			byte[] body = null;
			lock (PendingEvents)
			{
				if (PendingEvents.Count > 0) body = PendingEvents.Dequeue();
			}
			if (body == null)
			{
				// A Set that arrives after the empty check leaves the event signaled, so this wait
				// returns at once and no queued body is stranded.
				EventAvailable.WaitOne();
				continue;
			}
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + "/event");
				request.Method = "POST";
				request.ContentType = "application/json; charset=utf-8";
				request.Headers["X-LibFlow-Bridge"] = Token;
				request.Timeout = 5000;
				request.ReadWriteTimeout = 5000;
				request.KeepAlive = false;
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
				using (WebResponse response = request.GetResponse())
				{
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Non-string values pass through `Convert.ToString`, so a JSON number 5 yields "5".
	/// </summary>
	private static string Text(Dictionary<string, object> value, string key, string fallback)
	{
		object item;
		if (!value.TryGetValue(key, out item) || item == null) return fallback;
		return Convert.ToString(item);
	}

	/// <summary>
	/// `Convert.ToInt32` rounds halves to even, so 300.5 becomes 300 and 301.5 becomes 302.
	/// Non-numeric strings or values out of Int32 range return the fallback.
	/// </summary>
	private static int Number(Dictionary<string, object> value, string key, int fallback)
	{
		try
		{
			object item;
			return value.TryGetValue(key, out item) && item != null ? Convert.ToInt32(item) : fallback;
		}
		catch
		{
			return fallback;
		}
	}

	private static int? NullableNumber(Dictionary<string, object> value, string key)
	{
		try
		{
			object item;
			return value.TryGetValue(key, out item) && item != null ? (int?)Convert.ToInt32(item) : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Numbers convert as nonzero means true, and the strings "true"/"false" match in any case.
	/// Anything else, such as "yes", returns the fallback.
	/// </summary>
	private static bool Boolean(Dictionary<string, object> value, string key, bool fallback)
	{
		try
		{
			object item;
			return value.TryGetValue(key, out item) && item != null ? Convert.ToBoolean(item) : fallback;
		}
		catch
		{
			return fallback;
		}
	}

	/// <summary>
	/// Built on the main STA thread, so the Dispatcher control belongs to the UI thread that
	/// `Application.Run` later pumps.
	/// </summary>
	private sealed class HostApplicationContext : ApplicationContext
	{
		internal readonly Control Dispatcher = new Control();

		internal HostApplicationContext()
		{
			// Creates the control before the poll thread starts, so `BeginInvoke` calls from that
			// thread have a control created on this thread to target.
			Dispatcher.CreateControl();
			// Polling starts inside the constructor, so Context is set first: Poll exits when it
			// finds Context null, and no command would ever run.
			Context = this;
			Thread thread = new Thread(Poll);
			thread.IsBackground = true;
			thread.Name = "LibFlow desktop command loop";
			thread.Start();
		}

		internal void Dispatch(Dictionary<string, object> command)
		{
			if (Dispatcher.IsDisposed) return;
			// Commands arrive on the poll thread but touch forms and the Windows dictionary, so
			// they are marshalled onto the UI thread; Windows is only safe because every mutation
			// runs there.
			// Mono's BeginInvoke keeps a callback's exception to itself, so it is handed to
			// Application.ThreadException here, as Windows Forms itself does.
			try { Dispatcher.BeginInvoke(new Action(delegate { try { Execute(command); } catch (Exception error) { Application.OnThreadException(error); } })); }
			catch (InvalidOperationException) { }
		}

		/// <summary>
		/// Iterates a copy so that closing a window cannot disturb the enumeration. A failed close
		/// is swallowed so the remaining windows still close before `ExitThread` ends the message
		/// loop.
		/// </summary>
		internal void Quit()
		{
			foreach (HostWindow window in new List<HostWindow>(Windows.Values))
			{
				try { window.CloseFromBackend(); } catch { }
			}
			Windows.Clear();
			ExitThread();
		}
	}
}
