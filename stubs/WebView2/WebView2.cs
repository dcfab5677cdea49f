// Stand-in for the Microsoft.Web.WebView2 package, compiled in where its runtime (a Windows browser)
// can't load. It renders nothing: the control shows as plain text the address it loaded and what the
// host last sent into the page. Only the members that the host calls, with the package's names and
// signatures, plus DeliverPageMessage, which hands the host a message as a page's
// chrome.webview.postMessage would.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
	public enum CoreWebView2WebErrorStatus { Unknown }

	public enum CoreWebView2CapturePreviewImageFormat { Png }

	public class CoreWebView2Environment
	{
		public string BrowserVersionString { get { return GetAvailableBrowserVersionString(); } }

		public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
		{
			// A fixed value, unlike the package, which reports the version of the installed
			// WebView2 runtime.
			return "stand-in";
		}

		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
		{
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		public bool IsSuccess { get; internal set; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		public string WebMessageAsJson { get; internal set; }
	}

	public class CoreWebView2
	{
		private readonly Control view;
		private string source = "";

		internal CoreWebView2(Control view)
		{
			this.view = view;
		}

		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		public void Navigate(string uri)
		{
			source = uri;
			Display("");
			// Completion is raised at once, and success depends only on whether the local file
			// exists; the package raises it asynchronously after the page loads.
			bool found = File.Exists(new Uri(uri).LocalPath);
			if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
		}

		public Task<string> ExecuteScriptAsync(string javaScript)
		{
			Display(javaScript);
			// Runs no script and always answers null, unlike the package, which returns the
			// script's result as JSON.
			return Task.FromResult("null");
		}

		public void PostWebMessageAsJson(string webMessageAsJson)
		{
			Display(webMessageAsJson);
		}

		public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
		{
			using (Bitmap image = new Bitmap(view.Width, view.Height))
			{
				view.DrawToBitmap(image, view.ClientRectangle);
				image.Save(imageStream, ImageFormat.Png);
			}
			return Task.FromResult(0);
		}

		public void DeliverPageMessage(string webMessageAsJson)
		{
			if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = webMessageAsJson });
		}

		private void Display(string sent)
		{
			view.Text = source + Environment.NewLine + sent;
			view.Invalidate();
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	using Microsoft.Web.WebView2.Core;

	public class WebView2 : Control
	{
		public CoreWebView2 CoreWebView2 { get; private set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
			return Task.FromResult(0);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
		}
	}
}
