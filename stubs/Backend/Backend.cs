// Stand-in for the LibFlow backend, another program that can't be had here. It serves the bridge on a
// free loopback port and starts the desktop host (LibFlow.Desktop.exe, beside it) against it:
// GET /command hands out the next command typed on standard input, POST /event prints the event,
// POST /rpc answers a page call with what it received. Usage: Backend.exe ASSETS_DIR
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class Backend : IDisposable
{
	public readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
	public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
	public readonly string Token = Guid.NewGuid().ToString("N");
	public readonly string Url;
	public static readonly string HostPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibFlow.Desktop.exe");
	public Process Host;
	private readonly HttpListener listener = new HttpListener();

	public Backend()
	{
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		listener.Prefixes.Add(Url + "/");
		listener.Start();
		listener.BeginGetContext(Accept, null);
	}

	public static int Main(string[] args)
	{
		using (Backend backend = new Backend())
		{
			backend.StartHost(args[0]);
			new Thread(delegate()
			{
				for (string line; (line = Console.ReadLine()) != null; )
				{
					if (line.Trim().Length > 0) backend.Commands.Add(line);
				}
			}) { IsBackground = true }.Start();
			new Thread(delegate()
			{
				backend.Host.WaitForExit();
				backend.Events.CompleteAdding();
			}) { IsBackground = true }.Start();
			foreach (string line in backend.Events.GetConsumingEnumerable()) Console.WriteLine(line);
			return backend.Host.ExitCode;
		}
	}

	public void StartHost(string assets)
	{
		string arguments = "--bridge " + Url + " --token " + Token + " --assets \"" + Path.GetFullPath(assets) + "\"";
		Host = Process.Start(new ProcessStartInfo(HostPath, arguments) { UseShellExecute = false });
	}

	private void Accept(IAsyncResult result)
	{
		// Mono's GetContext loses one of two connections that arrive together; BeginGetContext doesn't.
		HttpListenerContext context;
		try
		{
			context = listener.EndGetContext(result);
			listener.BeginGetContext(Accept, null);
		}
		catch (Exception)
		{
			return;
		}
		// A thread a request: a long poll holds its thread for up to 20 s.
		new Thread(delegate() { Answer(context); }) { IsBackground = true }.Start();
	}

	private void Answer(HttpListenerContext context)
	{
		try
		{
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			string path = context.Request.Url.AbsolutePath, answer = "", command;
			if (context.Request.Headers["X-LibFlow-Bridge"] != Token) context.Response.StatusCode = 403;
			else if (path == "/command") answer = "{\"command\":" + (Commands.TryTake(out command, 20000) ? command : "null") + "}";
			else if (path == "/event") Events.Add(body);
			// The host posts {"method":…,"args":[…]}; the answer is the same object with "ok":true first.
			else if (path == "/rpc") answer = "{\"ok\":true," + body.Substring(1);
			else context.Response.StatusCode = 404;
			byte[] bytes = Encoding.UTF8.GetBytes(answer);
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
		catch (Exception)
		{
			// The host went away mid-request, or the bridge was stopped.
		}
	}

	public void Dispose()
	{
		listener.Close();
		if (Host != null && !Host.HasExited) Host.Kill();
	}
}
