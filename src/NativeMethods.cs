using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal static class NativeMethods
{
	private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

	[DllImport("user32.dll")]
	private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

	[DllImport("user32.dll")]
	private static extern uint GetDpiForSystem();

	internal static void EnablePerMonitorV2()
	{
		// Older Windows lacks the call, and Mono has no user32 at all; the process then keeps its
		// default awareness.
		try { SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
		catch (DllNotFoundException) { }
		catch (EntryPointNotFoundException) { }
	}

	internal static int GetSystemDpi()
	{
		try { return (int)GetDpiForSystem(); }
		catch (DllNotFoundException) { }
		catch (EntryPointNotFoundException) { }
		using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) return (int)screen.DpiX;
	}
}
