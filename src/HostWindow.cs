/*
 * Hosts one WebView2 browser in a WinForms form for a window id, with sizes and positions in
 * logical units of 96 per inch converted through the system DPI. BeginWebView must run before any
 * browser command: it creates the browser in the profile directory, loads the page from the assets
 * folder and routes page calls to LibFlowDesktop.Rpc. Readiness, captures, geometry and closing
 * are reported through LibFlowDesktop.Event, tagged with the window id and handle.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class HostWindow : Form
{
	private readonly string id;
	private readonly string page;
	/// <summary>
	/// Read once per window, so every conversion in this form uses the DPI in effect when the form
	/// was built.
	/// </summary>
	private readonly int dpi = NativeMethods.GetSystemDpi();
	private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };

	internal HostWindow(string id, string title, string page, int width, int height, int? screenX, int? screenY)
	{
		this.id = id;
		this.page = page;
		Text = title;
		Controls.Add(view);
		ResizeLogical(width, height);
		if (screenX.HasValue && screenY.HasValue)
		{
			StartPosition = FormStartPosition.Manual;
			MoveLogical(screenX.Value, screenY.Value);
		}
	}

	/// <summary>
	/// Returns at its first await, so the caller goes on before the browser exists and
	/// view.CoreWebView2 stays null until it does; window_ready marks the end. With hidden set, the
	/// form stays invisible until ShowWindow.
	/// </summary>
	internal async void BeginWebView(bool hidden)
	{
		if (!hidden) Show();
		CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, LibFlowDesktop.ProfileDirectory());
		await view.EnsureCoreWebView2Async(environment);
		// Attached before Navigate so the first load is seen; the error is null on success,
		// otherwise the WebErrorStatus name, such as Unknown for a missing page.
		view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs loaded)
		{
			Event("window_ready", loaded.IsSuccess ? null : loaded.WebErrorStatus.ToString(), environment.BrowserVersionString);
		};
		view.CoreWebView2.WebMessageReceived += OnPageCall;
		view.CoreWebView2.Navigate(new Uri(Path.Combine(LibFlowDesktop.Assets, page)).AbsoluteUri);
	}

	private void OnPageCall(object sender, CoreWebView2WebMessageReceivedEventArgs message)
	{
		// A page calls the backend with {"id": …, "method": "…", "args": […]}; the answer comes back
		// to the same page as {"id": …, "result": …}. Calls may run for minutes, so Rpc runs off the
		// UI thread and only the answer is posted back on it.
		Dictionary<string, object> call = LibFlowDesktop.Json.DeserializeObject(message.WebMessageAsJson) as Dictionary<string, object>;
		object callId, method, args;
		if (call == null || !call.TryGetValue("method", out method) || !call.TryGetValue("args", out args) || !(args is object[])) return;
		call.TryGetValue("id", out callId);
		// answer.Result is spliced in as raw text, so Rpc must return JSON; only the id goes
		// through the serializer, so id 7 comes back as {"id":7,"result":…}.
		Task.Run(() => LibFlowDesktop.Rpc(Convert.ToString(method), (object[])args)).ContinueWith(
			answer => view.CoreWebView2.PostWebMessageAsJson("{\"id\":" + LibFlowDesktop.Json.Serialize(callId) + ",\"result\":" + answer.Result + "}"),
			TaskScheduler.FromCurrentSynchronizationContext());
	}

	internal void ShowWindow()
	{
		Show();
		if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
		Activate();
	}

	internal void HideWindow()
	{
		Hide();
	}

	internal void RestoreWindow()
	{
		WindowState = FormWindowState.Normal;
	}

	internal void MaximizeWindow()
	{
		WindowState = FormWindowState.Maximized;
	}

	internal void MoveLogical(int x, int y)
	{
		Location = new Point(Pixels(x), Pixels(y));
	}

	internal void ResizeLogical(int width, int height)
	{
		Size = new Size(Pixels(width), Pixels(height));
	}

	/// <summary>
	/// Keeps the right and bottom edges: at 96 DPI a 400×300 window at (50,60) resized to 200×100
	/// moves to (250,260).
	/// </summary>
	internal void ResizeBottomRightLogical(int width, int height)
	{
		Rectangle before = Bounds;
		Bounds = new Rectangle(before.Right - Pixels(width), before.Bottom - Pixels(height), Pixels(width), Pixels(height));
	}

	internal void RunScript(string script)
	{
		view.CoreWebView2.ExecuteScriptAsync(script);
	}

	internal void CapturePreview(string path)
	{
		// The file is opened before anything is awaited, so a bad path throws within the command.
		FileStream image = File.Create(path);
		// Write returns at its first await; window_captured is posted only after the stream is
		// disposed, so the file is complete when the event arrives.
		Write();
		async void Write()
		{
			using (image) await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
			Event("window_captured", null, "", new Dictionary<string, object> { { "path", path } });
		}
	}

	/// <summary>
	/// Values go back through Logical, which truncates: at 120 DPI a logical x of 1 becomes 1 pixel
	/// and reports as 0.
	/// </summary>
	internal void ReportGeometry()
	{
		Event("window_geometry", null, "", new Dictionary<string, object>
		{
			{ "x", Logical(Left) },
			{ "y", Logical(Top) },
			{ "width", Logical(Width) },
			{ "height", Logical(Height) },
			{ "state", WindowState.ToString() },
			{ "visible", Visible }
		});
	}

	internal void CloseFromBackend()
	{
		Close();
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		Event("window_closed", null, "");
		// Every closing window, float included, asks for float to be activated, which brings a
		// hidden float back into view.
		LibFlowDesktop.ActivateWindow("float");
	}

	private void Event(string kind, string error, string runtimeVersion, Dictionary<string, object> extra = null)
	{
		LibFlowDesktop.Event(kind, id, error, Handle.ToInt64(), runtimeVersion, extra);
	}

	private int Pixels(int logical)
	{
		// At 144 DPI, 400 logical units become 400*144/96 = 600 pixels; multiplying first keeps
		// the division from losing precision.
		return logical * dpi / 96;
	}

	private int Logical(int pixels)
	{
		return pixels * 96 / dpi;
	}
}
