using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The Pokédex Launcher: a window like the Pokédex's own, holding the same page.
// The page is a local file (Assets\UI\index.html); it talks to this program with
// messages: window buttons, install, play, update, open, uninstall, settings.
// This program sends the page the state of everything (what is installed, what
// version it is, how the downloads are doing), and reads the feeds once.
class LauncherForm : Form
{
	/// <summary>
	/// The virtual host mapped in StartWebView must match this: navigations and messages from any
	/// other origin are refused.
	/// </summary>
	const string Origin = "https://launcher.pokedex/";
	// The Pokédex's own Chromium flags, minus the things the Launcher doesn't use:
	// its cache lives in its own folder (not in the vCopies), it has no extensions,
	// and it doesn't sync.
	const string LeanFlags = "--disable-extensions --disable-component-extensions-with-background-pages --disable-sync --disable-background-networking --disable-component-update --disable-default-apps --no-pings";
	// We move and resize the window ourselves, because the web view takes the mouse:
	// pressing on the title bar becomes a move, pressing on the edges a resize.
	const int WM_NCLBUTTONDOWN = 0xA1;
	const int HTCAPTION = 2;
	/// <summary>
	/// Kept in the order of the hit-test codes: ResizeFrom sends 10 + the index, so moving an entry
	/// resizes from the wrong edge.
	/// </summary>
	static readonly string[] Edges = new[]{"w","e","n","nw","ne","s","sw","se"};
	static readonly string[] Games = new[]{"cobblemon","pixelmon","pokemon"};

	/// <summary>
	/// Set when the window is made, cleared once it has closed.
	/// </summary>
	public static LauncherForm Current;

	readonly WebView2 web = new WebView2();
	readonly string uiFolder;
	readonly bool devUi;
	readonly System.Web.Script.Serialization.JavaScriptSerializer json =
		new System.Web.Script.Serialization.JavaScriptSerializer{ MaxJsonLength = int.MaxValue };
	readonly DateTime startedAt = DateTime.Now;
	CoreWebView2 core;
	int browserPid;            // the WebView2 process
	long windowId;
	bool pageReady;
	bool lastMaximized;
	bool closeWhenIdle;        // {type:"close"} arrived while installing: close when it stops
	bool feedsReading;
	bool hiddenForPlay;        // hidden while the Pokédex is open (settings: AfterPlay)
	/// <summary>
	/// Goes up for every Pokédex opened or brought to the front, and down when its process ends.
	/// </summary>
	int playing;               // how many Pokédex windows are open
	bool confirming;           // waiting for the person to answer a question (may install)
	FeedSet feeds;
	InstallJob job;
	bool autoSetup;            // the job is the one the Launcher starts on its own (first run)
	DateTime lastActivatedState;
	public bool RestartAfterClose; // a settings page crashed straight away: restart once more

	Size minSize;              // the smallest the window may get: a fraction of its normal size

	// Title-bar drags, usually from the page's DRAGGING_UPDATE event: both titles in
	// Edge take the double-click to resize the window (and the first click of that
	// double-click still counts as a press-and-move), so pressing only starts the move
	// if the pointer is actually moved.
	System.Windows.Forms.Timer pressTimer;
	Point pressAt;             // where the pointer was when the title-bar button went down
	Point lastClickAt;         // where the last unfinished press happened
	DateTime pressTime;        // when it happened
	DateTime lastClickTime;    // when the last unfinished press happened
	DateTime lastDoubleClick;  // when the window was last maximised or restored

	public LauncherForm(string uiFolder, bool devUi)
	{
		Current = this;
		this.uiFolder = uiFolder;
		this.devUi = devUi;
		Text = Launcher.Title;
		// No window frame at all: the title bar and buttons are on the page itself
		// (with the Pokédex's own minimise, maximise and close). Actual windows keep
		// their resize and snapping from the edges (sizing border, no title bar).
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		BackColor = Color.FromArgb(0x17, 0x12, 0x1c); // the page's own dark colour, until the page paints
		try { Icon = Icon.ExtractAssociatedIcon(Launcher.Exe); } catch (Exception) { }
		PlaceOnScreen();
		web.Dock = DockStyle.Fill;
		// Same colour as the form, so the view shows no white before the page paints.
		web.DefaultBackgroundColor = BackColor;
		Controls.Add(web);
		Load += async (s, e) => await StartWebView();
	}

	// Windows decides how a window is shaped from the class it belongs to (every form
	// of one run shares the default class) and whether it is resizable from its style:
	// the class gets a shadow, and the form keeps the resize borders, the edges
	// snapping and an accurate "is maximised" answer from Windows.
	protected override CreateParams CreateParams
	{
		// 0x00020000 in the class style is CS_DROPSHADOW. 0x000F0000 in the style is
		// WS_MAXIMIZEBOX | WS_MINIMIZEBOX | WS_THICKFRAME | WS_SYSMENU.
		get { var p = base.CreateParams; p.ClassStyle |= 0x00020000; p.Style |= 0x000F0000; return p; }
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Rounded corners on Windows 11.
		try { var round = 2; Native.DwmSetWindowAttribute(Handle, 33/*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref round, 4); }
		catch (Exception) { }
		// A border colour of its own round the window.
		try { var dark = 0x3F2B35; Native.DwmSetWindowAttribute(Handle, 34/*DWMWA_BORDER_COLOR*/, ref dark, 4); }
		catch (Exception) { }
		windowId = Handle.ToInt64();
		WriteWindowFile();
	}

	void WriteWindowFile()
	{
		try
		{
			// The window does not look as if it were lost while the Pokédex is running:
			// it is hidden on purpose, and a second launch must find it.
			Directory.CreateDirectory(Launcher.DataDir);
			// The file holds "windowId processId", plus " hidden" while hiddenForPlay is set; a
			// second launch reads it to find this window.
			File.WriteAllText(Launcher.WindowFile, windowId + " " + Process.GetCurrentProcess().Id + (hiddenForPlay ? " hidden" : ""));
		}
		catch (Exception) { }
	}

	// The window appears on the screen the launcher was opened on, taking most of it
	// (up to the Pokédex's own 1180x740), so the page lays out wide (desktop) instead of
	// narrow. The person changes its size with the window's own buttons or edges.
	void PlaceOnScreen()
	{
		var at = Cursor.Position;
		Point? testAt = null;
		// Testing: where the harness opened the window, so the shots are all alike.
		var testing = Copies.Testing ? Environment.GetEnvironmentVariable("POKEDEX_LAUNCHER_AT") : null;
		if (!string.IsNullOrEmpty(testing))
		{
			try
			{
				var parts = testing.Split(',');
				// The variable is "x,y". If it can't be read, the window goes where the pointer
				// is, like outside testing.
				testAt = new Point(int.Parse(parts[0]), int.Parse(parts[1]));
				at = testAt.Value;
			}
			catch (Exception) { }
		}
		var screen = Screen.FromPoint(at);
		// Everything is measured in the screen's own scale (150 % text, say): the page
		// does the same in its pixels, and the window's own 100 % size (96 dpi) is too
		// small for the page's desktop layout on those screens.
		var scale = Dpi(screen) / 96.0;
		var work = screen.WorkingArea;
		// Worked example on a 1920x1040 working area at 150 %: the minimum is 1410x900, and the
		// wanted size is 1770x1110. Its height is capped at 1040 - 2*24 = 992, giving 1770x992.
		minSize = Scaled(940, 600, scale, work, 0);
		var size = Scaled(1180, 740, scale, work, 16);
		// Never smaller than the minimum. The minimum has no margin, so on a cramped screen the
		// window may fill the working area exactly.
		size = new Size(Math.Max(size.Width, minSize.Width), Math.Max(size.Height, minSize.Height));
		var start = testAt ?? new Point(work.X + (work.Width - size.Width) / 2, work.Y + (work.Height - size.Height) / 2);
		Bounds = new Rectangle(start, size);
		Launcher.Log("Window " + Bounds + " on " + screen.DeviceName + " (" + (int)(scale * 100) + " %, working area " + work + ")");
	}

	/// <summary>
	/// Each side is the size at this scale, capped to the working area less the scaled margin on
	/// both sides.
	/// </summary>
	static Size Scaled(int width, int height, double scale, Rectangle work, int margin)
	{
		var m = (int)Math.Round(margin * scale);
		return new Size(Math.Min((int)Math.Round(width * scale), work.Width - 2 * m), Math.Min((int)Math.Round(height * scale), work.Height - 2 * m));
	}

	// The screen's own scale.
	static int Dpi(Screen screen)
	{
		try
		{
			// The monitor under the middle of the screen: the monitor's exact left
			// edge can belong to the monitor next to it.
			var point = new Native.POINT
			{
				X = screen.Bounds.X + screen.Bounds.Width / 2,
				Y = screen.Bounds.Y + screen.Bounds.Height / 2
			};
			var monitor = Native.MonitorFromPoint(point, 2); // MONITOR_DEFAULTTONEAREST
			uint x, y;
			var result = Native.GetDpiForMonitor(monitor, 0, out x, out y);
			// A zero dpi or a failed call falls back to 96 (100 %), the scale the page is laid out
			// for.
			if (result == 0 && x > 0) return (int)x;
			Launcher.Log("GetDpiForMonitor(" + monitor + ") gave 0x" + result.ToString("X8") + ", " + x);
		}
		catch (Exception ex) { Launcher.Log("GetDpiForMonitor failed: " + ex.Message); }
		return 96;
	}

	protected override void WndProc(ref Message m)
	{
		switch (m.Msg)
		{
			case 0x24: // WM_GETMINMAXINFO: the work area and the smallest size of whatever is maximised
				try
				{
					// The work area in the screen's own pixels (Screen.WorkingArea is in
					// 96-dpi units): the work area always fills the screen, whatever it
					// is, so it is kept.
					var mine = Screen.FromHandle(m.HWnd);
					var work = MaximizedArea(mine);
					// The maximised bounds are given relative to the screen's top-left corner, not
					// in desktop coordinates.
					MaximizedBounds = new Rectangle(work.X - mine.Bounds.X, work.Y - mine.Bounds.Y, work.Width, work.Height);
				}
				catch (Exception) { }
				// The form's own handling runs first and fills the structure, and the smallest
				// track size is written over it afterwards, so minSize is the value Windows gets.
				base.WndProc(ref m);
				try
				{
					// …and the same smallest size whatever the screen's scale is: at 150 %
					// the page's desktop layout needs 1414x896, and the window is not
					// allowed to be smaller than the window it was at 100 %.
					var info = (Native.MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(Native.MINMAXINFO));
					info.ptMinTrackSize.X = minSize.Width;
					info.ptMinTrackSize.Y = minSize.Height;
					Marshal.StructureToPtr(info, m.LParam, false);
				}
				catch (Exception) { }
				return;
			case 0x46: // WM_WINDOWPOSCHANGING: maximised, the work area and no more
				try { if (Native.IsZoomed(m.HWnd)) FitMaximized(m.HWnd, m.LParam); }
				catch (Exception) { }
				break;
			case 0x2E0: // WM_DPICHANGED: the window follows the screen it is moved onto
				try
				{
					// The low word of wParam is the new horizontal dpi: 144 gives a scale of 1.5,
					// and a minimum of 940x600 becomes 1410x900 (never more than that screen's
					// working area).
					var scale = (m.WParam.ToInt64() & 0xFFFF) / 96.0;
					var suggested = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
					minSize = Scaled(940, 600, scale,
						Screen.FromRectangle(Rectangle.FromLTRB(suggested.Left, suggested.Top, suggested.Right, suggested.Bottom)).WorkingArea, 0);
					// 0x4 | 0x10 is SWP_NOZORDER | SWP_NOACTIVATE: the window takes the rectangle
					// Windows suggests without changing its stacking or focus.
					Native.SetWindowPos(Handle, IntPtr.Zero, suggested.Left, suggested.Top,
						suggested.Right - suggested.Left, suggested.Bottom - suggested.Top, 0x4 | 0x10);
				}
				catch (Exception ex) { Launcher.Log("Rescaling the window failed: " + ex.Message); }
				// A zero result tells Windows the message was handled; the form's own handling is
				// skipped on purpose.
				m.Result = IntPtr.Zero;
				return;
			case Launcher.WmComeBack: // the launcher's own message: the hidden window comes back on the screen
				ComeBack();
				return;
		}
		base.WndProc(ref m);
	}

	// The screen with what stays from the work area set aside: the appbars (Windows's
	// taskbar, a third-party one…) keep their own edges, whoever asks, and maximising
	// into an appbar's edge would hide it behind this window.
	static Rectangle MaximizedArea(Screen screen)
	{
		var area = screen.WorkingArea;                          // 96-dpi units
		var screenBounds = screen.Bounds;                       // the screen in pixels
		try
		{
			for (uint edge = 0; edge < 4; edge++) // ABE_LEFT, ABE_TOP, ABE_RIGHT, ABE_BOTTOM
			{
				var data = new Native.APPBARDATA
				{
					uEdge = edge,
					rc = new Native.RECT { Left = screenBounds.Left, Top = screenBounds.Top, Right = screenBounds.Right, Bottom = screenBounds.Bottom }
				};
				data.cbSize = (uint)Marshal.SizeOf(typeof(Native.APPBARDATA));
				// For each edge on which the call gives a non-zero answer, 2 pixels of the area
				// are kept free on that side. For the left edge, a 1920-wide area starting at 0
				// becomes 1918 wide starting at 2.
				if (Native.SHAppBarMessage(0x0B, ref data) != IntPtr.Zero) // ABM_QUERYPOS: nothing beyond border
					switch (edge)
					{
						case 0: area.X += 2; area.Width -= 2; break;
						case 1: area.Y += 2; area.Height -= 2; break;
						case 2: area.Width -= 2; break;
						default: area.Height -= 2; break;
					}
			}
		}
		catch (Exception) { }
		return area;
	}

	// Whatever size is about to go in while maximised (the size Windows remembers of the
	// window, say), goes to the work area instead: the work area always fills the screen,
	// whatever it is (a tall portrait screen, or a strip wider than the page: centred,
	// the narrower strip wins; and never less than the window's minimum size).
	static void FitMaximized(IntPtr window, IntPtr lParam)
	{
		var pos = (Native.WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(Native.WINDOWPOS));
		// Flag 1 is SWP_NOSIZE and 2 is SWP_NOMOVE: with both set nothing about the size or place
		// changes, so there is nothing to fit.
		if ((pos.flags & 1) != 0 && (pos.flags & 2) != 0) return;             // not moving or resizing
		var screen = (pos.flags & 2) == 0
			? Screen.FromPoint(new Point(pos.x + 8, pos.y + 8))               // it is moving onto that screen
			: Screen.FromHandle(window);                                      // it stays where it is
		var work = MaximizedArea(screen);
		// Already exactly the work area, with moving and sizing both allowed: the structure is
		// left alone.
		if ((pos.flags & 0x3) == 0 && pos.x == work.X && pos.y == work.Y && pos.cx == work.Width && pos.cy == work.Height) return;
		pos.x = work.X;
		pos.y = work.Y;
		pos.cx = work.Width;
		pos.cy = work.Height;
		// Both "no" flags are cleared, or Windows would ignore the position and size written
		// above.
		pos.flags = pos.flags & ~0x3u; // moved and sized as the work area says
		Marshal.StructureToPtr(pos, lParam, false);
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
		// Minimised changes are skipped, so lastMaximized keeps the state from before; coming back
		// from the taskbar to a maximised window sends nothing new.
		if (core == null || WindowState == FormWindowState.Minimized) return;
		var max = WindowState == FormWindowState.Maximized;
		if (max != lastMaximized) { lastMaximized = max; SendWindowState(); }
	}

	// Coming back to the window: the state may have changed while it was away (the
	// Pokédex adopted an update behind the launcher, the feeds moved, another launcher
	// started…), and while the page cannot read anything of its own. At most one
	// check per two seconds: the page is the same anyway after that long.
	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		try
		{
			// Not while a job or the feed read runs: those send their own states, and a state in
			// between would only repeat them.
			if (pageReady && job == null && !feedsReading && (DateTime.Now - lastActivatedState).TotalSeconds >= 2)
			{
				lastActivatedState = DateTime.Now;
				SendState();
			}
		}
		catch (Exception ex) { Launcher.Log("Refreshing on activation failed: " + ex.Message); }
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		// At a Windows shutdown the close goes ahead at once, install or not. Otherwise the close
		// is refused, and Finished closes the window again once the job has stopped, even when
		// Cancel came too late.
		if (job == null || e.CloseReason == CloseReason.WindowsShutDown) return;
		closeWhenIdle = true;
		job.Cancel();
		e.Cancel = true;
		// The job reports when it has stopped: Finished closes the window.
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		// Gone at once: in WinForms the windows a form owns (the confirmation dialog, say)
		// are left standing when it closes, so they are hidden here instead.
		try { Native.ShowWindow(Handle, Native.SW_HIDE); } catch (Exception) { }
		base.OnFormClosed(e);
		Current = null;
		// The window file stays only while a window does, so double-click it always acts.
		try
		{
			// Deleted only while the file still names this window, so a file written by another
			// launcher's window stays.
			if (File.ReadAllText(Launcher.WindowFile).StartsWith(windowId + " ")) File.Delete(Launcher.WindowFile);
		}
		catch (Exception) { }
		web.Dispose();
		// The WebView2 process makes a few cleanups when the form's handle goes away:
		// Windows is still clearing that out while this process is already gone, and the
		// runtime's check-out turns up leftovers to tidy up. Whoever launched this waits
		// for that (see Start-Launcher): the silent install compacts vCopies\EBWebView,
		// and the Pokédex opens it too, so the files must match again.
		if (browserPid != 0)
			try { using (var browser = Process.GetProcessById(browserPid)) browser.WaitForExit(5000); }
			catch (Exception) { }
	}

	// Starting the web view needs the runtime's environment first (and may not exist).
	async Task StartWebView()
	{
		try
		{
			// One fewer user-data folder: the Launcher's own data folder holds only the page's
			// settings, not the Pokédex's bulky disposable dumps and caches.
			var environment = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Launcher.DataDir, "WebView2"),
				new CoreWebView2EnvironmentOptions(LeanFlags));
			await web.EnsureCoreWebView2Async(environment);
		}
		catch (WebView2RuntimeNotFoundException)
		{
			Launcher.Log("The WebView2 Runtime isn't installed");
			if (MessageBox.Show(Launcher.T("The Pokédex Launcher needs the Microsoft Edge WebView2 Runtime (Windows 11 has it already).\r\n\r\nOpen its download page?",
					"El Pokédex Launcher necesita Microsoft Edge WebView2 Runtime (Windows 11 ya lo tiene).\r\n\r\n¿Abrir su página de descarga?"),
					Launcher.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
				Browse("https://developer.microsoft.com/microsoft-edge/webview2/");
			Close();
			return;
		}
		catch (Exception e)
		{
			Launcher.Log("WebView2 couldn't start: " + e);
			Launcher.ForgetRuntime(e);
			MessageBox.Show(Launcher.T("The Pokédex Launcher couldn't start:\r\n", "El Pokédex Launcher no pudo arrancar:\r\n") + e.Message,
				Launcher.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
			Close();
			return;
		}
		try
		{
			core = web.CoreWebView2;
			// Kept as a number now: when the form closes, the web view is disposed first and the
			// process is still waited for by its id.
			browserPid = (int)core.BrowserProcessId;
			var settings = core.Settings;
			settings.AreDevToolsEnabled = devUi;
			settings.AreDefaultContextMenusEnabled = devUi; // the page has its own right-click menu
			settings.AreBrowserAcceleratorKeysEnabled = devUi; // F5, Ctrl+R…: the page reloading itself is no use
			settings.IsStatusBarEnabled = false;
			settings.IsZoomControlEnabled = false;
			settings.IsGeneralAutofillEnabled = false;
			settings.IsPasswordAutosaveEnabled = false;
			try { settings.IsPinchZoomEnabled = false; settings.IsSwipeNavigationEnabled = false; }
			catch (Exception) { }
			try { settings.IsNonClientRegionSupportEnabled = true; } catch (Exception) { } // the title bar's drag and double-click

			// The page lives in a local file, reached as if it were a site.
			core.SetVirtualHostNameToFolderMapping("launcher.pokedex", uiFolder, CoreWebView2HostResourceAccessKind.Allow);
			// The page is saved in its own data folder, like the Pokédex's settings. Its cache
			// is switched off instead: it reads from the disk when it wants to (the flags with
			// which it starts look), and Windows clears its own caches when it wants to.
			await core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");

			core.WebMessageReceived += OnMessage;
			core.NavigationStarting += (s, e) =>
			{
				// Only pages under Origin or about: load in the window. Web addresses go to the
				// default browser, and any other address is cancelled and not opened at all.
				if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("about:")) return;
				e.Cancel = true;
				if (e.Uri.StartsWith("https://") || e.Uri.StartsWith("http://")) Browse(e.Uri);
			};
			core.NewWindowRequested += (s, e) =>
			{
				// Marked handled without a new window, so the web view never opens a window of its
				// own.
				e.Handled = true;
				if (e.Uri.StartsWith("https://") || e.Uri.StartsWith("http://")) Browse(e.Uri);
			};
			core.ProcessFailed += (s, e) =>
			{
				try
				{
					Launcher.Log("WebView2 failure: " + e.ProcessFailedKind + " (" + e.Reason + ", exit code " + e.ExitCode + ")");
					if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
					{
						// A crash while the settings were applied at start (the live gold
						// effect, say) would start it again, and again: at most one extra
						// start, for a short session.
						RestartAfterClose = (DateTime.Now - startedAt).TotalSeconds > 20;
						// Closing is queued, so it runs after this event handler has returned.
						BeginInvoke(new Action(Close));
					}
					else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
						e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
						core.Reload(); // the page, with its scripts again
				}
				catch (Exception ex) { Launcher.Log("Recovering failed: " + ex.Message); }
			};

			core.Navigate(Origin + "index.html");
		}
		catch (Exception e)
		{
			Launcher.Log("Setting up the page failed: " + e);
			MessageBox.Show(Launcher.T("The Pokédex Launcher couldn't start:\r\n", "El Pokédex Launcher no pudo arrancar:\r\n") + e.Message,
				Launcher.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
			Close();
		}
	}

	// ---------------- the page's messages ----------------

	void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		// One bad message must not leave the page waiting: whatever it asked for,
		// the launcher says so, and puts its own buttons back (the error message).
		Dictionary<string, object> obj = null;
		string type = null;
		try
		{
			// Only the page at Origin may give orders; anything else is logged and dropped with no
			// reply.
			if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
			{
				Launcher.Log("Ignored a message from " + e.Source);
				return;
			}
			var message = json.DeserializeObject(e.WebMessageAsJson);
			// A page that posts a JSON.stringify'd text arrives as a JSON string, which is read a
			// second time into the object inside.
			if (message is string) message = json.DeserializeObject((string)message);
			obj = message as Dictionary<string, object>;
			if (obj == null) throw new LauncherException("Messages to the launcher are objects with a type, like {type:\"ready\"}.");
			type = Str(obj, "type");
			// Window messages (drags, resizes) come with every press and are left out of the log;
			// the rest is cut to 300 characters.
			if (type != "window")
				Launcher.Log("Page: " + (e.WebMessageAsJson.Length > 300 ? e.WebMessageAsJson.Substring(0, 300) + "…" : e.WebMessageAsJson));
			Dispatch(type, obj);
		}
		catch (Exception ex)
		{
			Launcher.Log("Handling " + (type ?? "a message") + " failed: " + ex);
			ReportError(type, ChannelOf(type, obj), ex);
		}
	}

	// Runs on the window's thread (the page's messages arrive there).
	void Dispatch(string type, Dictionary<string, object> msg)
	{
		switch (type)
		{
			case "ready":
				pageReady = true;
				SendWindowState();
				ReadFeeds();
				break;
			case "refresh":
				ReadFeeds();
				break;
			case "window":
				WindowAction(Str(msg, "action"), Str(msg, "edge"));
				break;
			case "install":
				Install(IsBeta(msg));
				break;
			case "cancel":
				Cancel();
				break;
			case "play":
				Play(IsBeta(msg), Game(msg), false);
				break;
			case "update":
				Play(IsBeta(msg), Game(msg), true);
				break;
			case "open":
				Open(Str(msg, "what"), msg);
				break;
			case "uninstall":
				UninstallCopy(IsBeta(msg));
				break;
			case "uninstallLauncher":
				UninstallLauncher();
				break;
			case "settings":
				SaveSettings(msg);
				break;
			case "restartLauncher":
				// The launcher updated itself in the background: open the copy that did,
				// and put this one away (asked by the page, or by its own first state).
				if (job == null && SelfUpdate.Ready != null)
				{
					Launcher.Log("Restarting into launcher " + SelfUpdate.Ready);
					RestartAfterClose = true;
					Close();
				}
				break;
			default:
				throw new LauncherException("Unknown message type: " + (type ?? "(none)"));
		}
	}

	static string Str(Dictionary<string, object> d, string key)
	{
		object value;
		// Missing keys and values that aren't text both give null.
		return d != null && d.TryGetValue(key, out value) ? value as string : null; // a number is not a text
	}

	static bool IsBeta(Dictionary<string, object> msg)
	{
		// No channel in the message means the one in the settings. Any text other than "beta" or
		// "official" is an error shown on the page.
		var channel = Str(msg, "channel") ?? Launcher.Settings.Channel;
		if (channel == "beta") return true;
		if (channel == "official") return false;
		throw new LauncherException("Unknown channel: " + channel);
	}

	// What channel a failed or cancelled step was about, for the page to put back:
	// a stop cancels the install whatever it says, and the page asks for "cancel"
	// with no channel at all.
	string ChannelOf(string type, Dictionary<string, object> msg)
	{
		// A cancel is about the running job, whatever the message carries; with no job there is no
		// channel to put back.
		if (type == "cancel") return job == null ? null : ChannelName(job.Beta);
		var what = Str(msg, "what");
		var asked = type == "install" || type == "play" || type == "update" || type == "uninstall" ||
			(type == "open" && (what == "installFolder" || what == "dataFolder"));
		if (!asked) return null;
		var channel = Str(msg, "channel") ?? Launcher.Settings.Channel;
		return channel == "official" || channel == "beta" ? channel : null;
	}

	static string Game(Dictionary<string, object> msg)
	{
		var game = Str(msg, "game");
		// A missing or unknown game falls back to the last one in the settings.
		return Array.Exists(Games, g => g == game) ? game : Launcher.Settings.Game;
	}

	static string ChannelName(bool beta)
	{
		return beta ? "beta" : "official";
	}

	void Post(object message)
	{
		if (core == null) return;
		try { core.PostWebMessageAsJson(json.Serialize(message)); }
		catch (Exception e) { Launcher.Log("Couldn't send to the page: " + e.Message); }
	}

	// Everything the launcher sends (and the work threads' talk) runs here, on the
	// window's thread: to send something right away, call this and do it alone.
	void Ui(Action action)
	{
		// The action is always queued, even from the window's own thread, so it runs after the
		// current handler. Once the window is gone it is dropped.
		try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => {
			try { action(); }
			catch (Exception e) { Launcher.Log("Error: " + e); ReportError(null, null, e); } })); }
		catch (Exception) { }
	}

	// A failure: the page gets the message, puts the controls back where they belong,
	// and is up to date again (the state once the failed action has been undone).
	public void ReportError(string request, string channel, Exception e)
	{
		var message = e is LauncherException ? e.Message : Launcher.T("Something went wrong: ", "Algo salió mal: ") + e.Message;
		SendError(request, channel, message, false);
		SendStateAfterError();
	}

	// The page always gets its state again, even if the launcher is in a bad state
	// itself (its intended state never changes, even when the action did not end well).
	void SendStateAfterError()
	{
		try { SendState(); } catch (Exception e) { Launcher.Log("Couldn't send the state: " + e.Message); }
	}

	void SendError(string request, string channel, string message, bool cancelled)
	{
		var m = new Dictionary<string, object>();
		m["type"] = "error";
		m["channel"] = channel == "official" || channel == "beta" ? channel : null; // which page's buttons came back
		m["message"] = message;
		m["request"] = request;
		if (cancelled) m["cancelled"] = true;
		Post(m);
	}

	// The page puts its own maximise button and double-click to its state.
	void SendWindowState()
	{
		var m = new Dictionary<string, object>();
		m["type"] = "windowState";
		m["maximized"] = WindowState == FormWindowState.Maximized;
		Post(m);
	}

	// ---------------- what the page is shown ----------------

	// The feeds are read once, in the background: the page is shown first with
	// what is installed, and the feed buttons arrive after.
	void ReadFeeds()
	{
		// A read already under way is not doubled: the page only gets the current state, and the
		// running read sends the rest.
		if (feedsReading) { SendState(); return; }
		feedsReading = true;
		SendState();
		new Thread(() =>
		{
			FeedSet result;
			try { result = FeedSet.Load(10000); }
			catch (Exception e) { Launcher.Log("Reading the feeds failed: " + e); result = new FeedSet { Error = e.Message }; }
			Ui(() =>
			{
				feeds = result;
				feedsReading = false;
				SendState();
				SetUpOnFirstRun();
				// The update check may call back from another thread; the state goes out on the
				// window's thread, and only once the page has said it is ready.
				SelfUpdate.Check(feeds.Official, () => Ui(() => { if (pageReady) SendState(); })); // shows the "restart" banner
			});
		}) { IsBackground = true }.Start();
	}

	// A first run with no Pokédex anywhere on this PC: the install of the official
	// Pokédex starts by itself (nobody waits for a page: Install does the same, on the
	// window's thread, and reports its failures like any other).
	void SetUpOnFirstRun()
	{
		if (Launcher.Settings.SetupOffered || job != null || confirming || feeds == null || feeds.Official == null) return;
		if (Launcher.Has(Environment.GetCommandLineArgs(), "--no-setup")) return;
		var installed = PokedexCopy.Find(false) != null || PokedexCopy.Find(true) != null;
		// Marked and saved before looking at what is installed, so a PC that already has a Pokédex
		// is never set up on its own later either.
		Launcher.Settings.SetupOffered = true; // once, whatever the person clicks (or gets)
		try { Launcher.Settings.Save(); } catch (Exception e) { Launcher.Log("Settings couldn't be saved: " + e.Message); }
		if (installed) return;
		Launcher.Log("First run with no Pokédex on this PC: setting up the official Pokédex");
		try
		{
			autoSetup = true;
			// The first-run install has an empty separation list: nothing beside it is taken over.
			StartInstall(false, feeds.Official, new List<string>());
		}
		catch (Exception e)
		{
			autoSetup = false;
			Launcher.Log("Setting up the Pokédex didn't start: " + e);
			ReportError("install", "official", e);
		}
	}

	void SendState()
	{
		Post(BuildState());
	}

	// The page's view of everything: the same as a full "state" message, built from
	// the launcher's local state (never from the page's own).
	Dictionary<string, object> BuildState()
	{
		var launcher = new Dictionary<string, object>();
		launcher["version"] = Launcher.Version;
		launcher["path"] = Path.GetDirectoryName(Launcher.Exe);
		launcher["installed"] = Launcher.IsInstalledCopy;
		launcher["testing"] = Copies.Testing;
		launcher["updateReady"] = SelfUpdate.Ready; // whether a new launcher is ready to open

		var installs = new Dictionary<string, object>();
		installs["official"] = PokedexCopy.Json(false, job != null && !job.Beta);
		installs["beta"] = PokedexCopy.Json(true, job != null && job.Beta);

		var feedsInfo = new Dictionary<string, object>();
		feedsInfo["official"] = feeds == null || feeds.Official == null ? null : feeds.Official.ToJson();
		feedsInfo["beta"] = feeds == null || feeds.Beta == null ? null : feeds.Beta.ToJson();
		feedsInfo["error"] = feeds == null ? null : feeds.Error;
		feedsInfo["checking"] = feedsReading;

		var state = new Dictionary<string, object>();
		state["type"] = "state";
		state["launcher"] = launcher;
		state["culture"] = Launcher.Culture; // which page to show (English or Spanish)
		state["settings"] = Launcher.Settings.ToJson();
		state["installs"] = installs;
		state["feeds"] = feedsInfo;
		var busyState = job == null ? null : job.BusyJson();
		// "auto" is only added when there is a busy job.
		if (busyState != null) busyState["auto"] = autoSetup; // the install the Launcher started on its own
		state["busy"] = busyState; // a finished job reports itself through "done" instead
		return state;
	}

	// ---------------- the window ----------------

	void WindowAction(string action, string edge)
	{
		switch (action)
		{
			case "drag":
				Press();
				break;
			case "resize":
				ResizeFrom(edge);
				break;
			case "minimize":
				WindowState = FormWindowState.Minimized;
				break;
			case "maximize":
				// The title bar's own double-click already maximised or restored the
				// window (the page sends both): sending this one too restored the window
				// straight back, so the title bar barely grew.
				if ((DateTime.Now - lastDoubleClick).TotalMilliseconds <= SystemInformation.DoubleClickTime)
					Launcher.Log("Ignored maximize: the title bar's double-click did that already");
				else
					ToggleMaximize();
				break;
			case "close":
				Launcher.Log("Closing (asked by the page)");
				Close();
				break;
			default:
				throw new LauncherException("Unknown window action: " + (action ?? "(none)"));
		}
	}

	void ToggleMaximize()
	{
		WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
	}

	// Pressing on the title bar: ending a press-and-move on a title takes the window's
	// size (a normal press-and-release moves it, a click does nothing). Tabs that
	// receive drag notifications (the Pokédex's own, newer ones) move the window from
	// the engine's own DRAGGING_UPDATE, so a press there doesn't move it yet; the
	// pointer is followed until the mouse button goes up (the timer ends) or the
	// pointer really moves far enough (it becomes a move).
	void Press()
	{
		var at = Cursor.Position;
		if (pressTimer != null) return; // another press in the middle of those: one follower at a time
		// A second press within the double-click time and distance of the last finished click
		// toggles the maximised state. Resetting lastClickTime keeps a third press from counting
		// as another double-click.
		if ((DateTime.Now - lastClickTime).TotalMilliseconds <= SystemInformation.DoubleClickTime &&
			Math.Abs(at.X - lastClickAt.X) <= SystemInformation.DoubleClickSize.Width &&
			Math.Abs(at.Y - lastClickAt.Y) <= SystemInformation.DoubleClickSize.Height)
		{
			lastClickTime = DateTime.MinValue;
			lastDoubleClick = DateTime.Now; // the page moves its own maximise button by this
			ToggleMaximize();
			return;
		}
		pressAt = at;
		pressTime = DateTime.Now;
		// A click is only recorded when the button went up without the pointer moving, so a drag
		// never becomes the first half of a double-click.
		if (!PrimaryButtonDown()) { Clicked(); return; } // the button already went up
		// Every 10 ms the button and the pointer are read again, until the button goes up or the
		// pointer passes the drag size.
		pressTimer = new System.Windows.Forms.Timer { Interval = 10 };
		pressTimer.Tick += (s, e) =>
		{
			try { FollowPress(); }
			catch (Exception x) { StopPress(); Launcher.Log("Moving the window failed: " + x.Message); }
		};
		pressTimer.Start();
	}

	void FollowPress()
	{
		var at = Cursor.Position;
		if (!PrimaryButtonDown()) { StopPress(); Clicked(); return; }
		// Still inside the drag distance: this may yet be a click.
		if (Math.Abs(at.X - pressAt.X) < SystemInformation.DragSize.Width &&
			Math.Abs(at.Y - pressAt.Y) < SystemInformation.DragSize.Height)
			return;
		StopPress();
		// Restored first, so Windows moves the normal-size window and not the maximised one.
		if (WindowState == FormWindowState.Maximized) RestoreUnder(at);
		// Letting go of the capture ends the page's own drag: its first mouse move
		// becomes a move (and resizes the window from 2 % on a screen with 150 % text).
		Native.ReleaseCapture();
		// WM_NCLBUTTONDOWN on the caption hands the move to Windows; SendMessage returns once the
		// person lets go.
		Native.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), PointParam(at));
	}

	void StopPress()
	{
		if (pressTimer == null) return;
		pressTimer.Stop();
		pressTimer.Dispose();
		pressTimer = null;
	}

	void Clicked()
	{
		lastClickTime = pressTime;
		lastClickAt = pressAt;
	}

	// A maximised window going back to normal: it returns to its own (normal) size,
	// kept under the pointer the way the maximise button does it (the page does the
	// same when it restores its own old size).
	void RestoreUnder(Point pointer)
	{
		var at = Bounds;
		// Worked example: maximised at 1920 wide with the pointer at x 960 gives a ratio of 0.5.
		// Restored to 1180 wide, the left edge goes to 960 - 590 = 370, and the pointer stays over
		// the middle.
		var ratio = (double)(pointer.X - at.Left) / Math.Max(1, at.Width);
		var dy = pointer.Y - at.Top;
		WindowState = FormWindowState.Normal;
		Location = new Point(pointer.X - (int)(ratio * Width), pointer.Y - Math.Min(dy, Height / 2)); // Width is the normal size now
	}

	void ResizeFrom(string edge)
	{
		var which = Array.IndexOf(Edges, edge);
		if (which < 0) throw new LauncherException("Unknown edge: " + (edge ?? "(none)"));
		if (WindowState != FormWindowState.Normal || !PrimaryButtonDown()) return; // the button already went up
		// Letting go of the capture ends the page's own drag: otherwise it keeps
		// thinking the button is down, and its next move resizes the window too.
		Native.ReleaseCapture();
		// The Edges order must stay w, e, n, nw, ne, s, sw, se: 10 + index gives the Windows
		// hit-test codes HTLEFT (10) through HTBOTTOMRIGHT (17), so "nw" (index 3) sends 13,
		// HTTOPLEFT.
		Native.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(10 + which), PointParam(Cursor.Position));
	}

	static bool PrimaryButtonDown()
	{
		// With swapped buttons the primary button is the right one; the high bit 0x8000 says the
		// key is down now.
		return (Native.GetAsyncKeyState(SystemInformation.MouseButtonsSwapped ? 2 : 1) & 0x8000) != 0; // VK_LBUTTON or VK_RBUTTON
	}

	static IntPtr PointParam(Point p)
	{
		// An lParam point is X in the low word and Y in the high word. Each is cut to 16 bits, so
		// a screen left of the main one still reads back as negative: X = -10 goes in as 0xFFF6.
		return new IntPtr(((p.Y & 0xFFFF) << 16) | (p.X & 0xFFFF));
	}

	// ---------------- installing, playing, opening ----------------

	// The downloads and the checks run on a thread of their own; the page is told
	// how it is doing, and the finished state comes when they are done.
	void Install(bool beta)
	{
		// Also refused while the beta question is open: the install may still follow from it.
		if (job != null || confirming) throw new LauncherException(Launcher.T("Something is being installed already.", "Ya se está instalando algo."));
		var feed = feeds == null ? null : (beta ? feeds.Beta : feeds.Official);
		// "No beta" only when the feeds were read without an error and the beta is missing;
		// otherwise the feeds couldn't be reached.
		if (feed == null) throw new LauncherException(beta && feeds != null && feeds.Error == null
			? Launcher.T("There's no beta out right now.", "Ahora mismo no hay ninguna beta.")
			: Launcher.T("Couldn't reach the Pokédex site. Check your internet connection.", "No se pudo conectar con la web del Pokédex. Revisa tu conexión a internet."));
		var exists = PokedexCopy.Find(beta);
		if (exists != null) throw new LauncherException(Launcher.T("It's installed already, in ", "Ya está instalado, en ") + exists.Folder);
		// An official install next to a beta that took over the official's own folder: the
		// beta's settings stay with the beta (moving them here would overwrite the
		// official's own), and Setup refuses to run beside another one unless it is
		// the one warned it takes over: what is installed is saved with the install (the
		// Pokédex reads it into its Customized-settings panel), and the person is asked
		// first (on the window's thread), so no install runs beside the beta unless it
		// was chosen.
		var separate = beta ? new List<string>() : Copies.Find(true, null).Where(Copies.Replaces).ToList();
		if (separate.Count == 0) { StartInstall(beta, feed, separate); return; }
		// Set before the question is queued, so every other message sees the install as pending
		// until it is answered.
		confirming = true;
		BeginInvoke(new Action(() => // (the question is the window's, and the install may follow, from the message)
		{
			try
			{
				var proceed = AskToSeparate(separate);
				confirming = false;
				if (proceed) StartInstall(false, feed, separate);
				else
				{
					Launcher.Log("The official Pokédex wasn't installed: the person kept the beta in its place (" + string.Join("; ", separate) + ")");
					SendError("install", "official", Launcher.T(
						"Not installed: Pokédex Beta keeps your settings, favourites and caught Pokémon.",
						"No se instaló: Pokédex Beta conserva tus ajustes, favoritos y Pokémon capturados."), true);
					SendState();
				}
			}
			catch (Exception e)
			{
				confirming = false;
				Launcher.Log("Installing the official Pokédex failed: " + e);
				ReportError("install", "official", e);
			}
		}));
	}

	bool AskToSeparate(List<string> betas)
	{
		var list = string.Join("\r\n", betas.ConvertAll(f => "      " + f)) + "\r\n\r\n";
		var question = Launcher.T(
			"Pokédex Beta took the official Pokédex's place on this PC, so it has your settings, favourites, caught Pokémon and teams:\r\n" + list +
			"If you install the official Pokédex next to it, all of that stays with the official Pokédex, and Pokédex Beta starts again with settings of its own (it isn't removed).\r\n\r\nInstall the official Pokédex?",
			"Pokédex Beta ocupó el lugar del Pokédex oficial en este PC, así que tiene tus ajustes, favoritos, Pokémon capturados y equipos:\r\n" + list +
			"Si instalas el Pokédex oficial a su lado, todo eso se queda con el Pokédex oficial, y Pokédex Beta vuelve a empezar con ajustes propios (no se quita).\r\n\r\n¿Instalar el Pokédex oficial?");
		// The default button is No: pressing Enter leaves the beta as it is.
		return MessageBox.Show(this, question, Launcher.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
	}

	void StartInstall(bool beta, ChannelFeed feed, List<string> separate)
	{
		// Checked again because the question was open in between, and another install or a copy
		// may have appeared meanwhile.
		if (job != null) throw new LauncherException(Launcher.T("Something is being installed already.", "Ya se está instalando algo."));
		var exists = PokedexCopy.Find(beta);
		if (exists != null) throw new LauncherException(Launcher.T("It's installed already, in ", "Ya está instalado, en ") + exists.Folder);
		var work = new InstallJob(beta, feed, separate);
		job = work; // from now on everything else asks the page to wait out this install
		if (!Launcher.Settings.SetupOffered) // asking or using this install counts as knowing: later first runs don't set up on their own
		{
			Launcher.Settings.SetupOffered = true;
			try { Launcher.Settings.Save(); } catch (Exception e) { Launcher.Log("Settings couldn't be saved: " + e.Message); }
		}
		var channel = ChannelName(beta);
		// The page is put in its busy state by the next "progress" message (only when the
		// step or the number changes, so the bar moves but the labels don't).
		string lastPhase = null;
		var lastPost = DateTime.MinValue;
		var thread = new Thread(() =>
		{
			try
			{
				work.Run((text, fraction) =>
				{
					// The second of "Sizing up…": same step (the label stays), same bar.
					var cut = text.IndexOf('…');
					var phase = cut < 0 ? text : text.Substring(0, cut);
					if (phase == lastPhase && (DateTime.UtcNow - lastPost).TotalMilliseconds < 100) return;
					lastPhase = phase;
					lastPost = DateTime.UtcNow;
					var message = new Dictionary<string, object>();
					message["type"] = "progress";
					message["channel"] = channel;
					message["text"] = text;
					message["fraction"] = fraction;
					// Once the job is past the point of no return, the page hides its cancel
					// button.
					message["cancellable"] = !work.PastCancel;
					message["auto"] = autoSetup; // the install the Launcher started by itself (first run): the page shows it quietly
					Ui(() => Post(message));
				});
				Ui(() => Finished(work, null));
			}
			catch (Exception e)
			{
				Launcher.Log("Install of " + channel + " stopped: " + e);
				Ui(() => Finished(work, e));
			}
		}); // the Pokédex's installer is a WinForms app: COM (WebView2) wants a thread marked for them
		// The work thread is single-threaded apartment, as the installer's COM parts need.
		thread.SetApartmentState(ApartmentState.STA);
		thread.IsBackground = true;
		thread.Start();
		SendState();
	}

	void Finished(InstallJob work, Exception e)
	{
		// Cleared first: the state sent below shows no busy job, and a Close from closeWhenIdle
		// goes through.
		job = null;
		var auto = autoSetup;
		autoSetup = false; // a failed first-run install stays visible: the page's own install button retries it
		var channel = ChannelName(work.Beta);
		if (e == null)
		{
			var message = new Dictionary<string, object>();
			message["type"] = "done";
			message["channel"] = channel;
			message["version"] = work.Version;
			message["warnings"] = work.Warnings.ToArray();
			message["auto"] = auto;
			Post(message);
		}
		string failure = null;
		// A cancel is sent with cancelled set and leaves failure null, so closing afterwards shows
		// no dialog.
		if (e is OperationCanceledException)
			SendError("install", channel, Launcher.T("The install was cancelled.", "Se canceló la instalación."), true);
		else if (e != null)
		{
			failure = e is LauncherException ? e.Message : Launcher.T("It didn't finish: ", "No terminó: ") + e.Message;
			SendError("install", channel, failure, false);
		}
		SendState();
		if (closeWhenIdle)
		{
			if (failure != null) // the launcher was asked to close while this install ran: it closes now, and the person should know why the Pokédex isn't there
				MessageBox.Show(this, Launcher.T("The Pokédex wasn't installed: ", "El Pokédex no se instaló: ") + failure, Launcher.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			Close();
		}
	}

	void Cancel()
	{
		if (job == null) return;
		// Cancel answers false once the job is past the point where it can stop.
		if (!job.Cancel())
		{
			// Too late: the new copy has already been put in place at its folder.
			SendError("cancel", ChannelName(job.Beta), Launcher.T("It's too late to stop now: the Pokédex is being put in place.", "Ya es tarde para pararlo: el Pokédex se está colocando."), false);
			SendState();
		}
	}

	void NotWhileInstalling(bool beta)
	{
		// Only the channel being installed is blocked; the other one can still be played or
		// opened.
		if (job != null && job.Beta == beta) throw new LauncherException(Launcher.T("This version is being installed. Wait for it to finish.", "Esta versión se está instalando. Espera a que termine."));
	}

	void Play(bool beta, string game, bool update)
	{
		NotWhileInstalling(beta);
		var exists = PokedexCopy.Find(beta);
		if (exists == null) throw new LauncherException(Launcher.T("This version isn't installed yet.", "Esta versión aún no está instalada."));
		// The game and channel played become the page's defaults.
		Launcher.Settings.Game = game;
		Launcher.Settings.Channel = ChannelName(beta);
		try { Launcher.Settings.Save(); } catch (Exception e) { Launcher.Log("Couldn't save the settings: " + e.Message); }
		// A Pokédex already open in this copy's folder gets the window in front; opening
		// another one (which asks the user about the game of the window already open)
		// only happens for a copy that isn't running.
		var running = PokedexCopy.RunningIn(exists.Folder);
		if (running != null)
		{
			var window = running.MainWindowHandle;
			if (window != IntPtr.Zero)
			{
				if (Native.IsIconic(window)) Native.ShowWindow(window, Native.SW_RESTORE);
				Native.SetForegroundWindow(window);
			}
			Launcher.Log("Brought " + exists.Exe + " to the front");
		}
		else
		{
			var layout = Launcher.Settings.Layout; // a layout forced by the settings (Launcher.Pokedex.Layout)
			// "keep" or no layout passes no --layout argument.
			var layoutArg = (layout == "keep" || layout == null) ? "" : " --layout=" + layout;
			var args = "--game=" + game + layoutArg + (update ? " --update" : "");
			var start = new ProcessStartInfo(exists.Exe, args) { WorkingDirectory = exists.Folder, UseShellExecute = false };
			// Asked by the page (not by this program): the Pokédex would otherwise
			// remember the devtools port and its WebSocket keys, and a devcopy of its own.
			var extraArgs = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
			// Removed only from the child's environment; this process keeps the variable.
			if (extraArgs != null && extraArgs.Contains("--remote-debugging-port")) start.EnvironmentVariables.Remove("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
			running = Process.Start(start);
			Launcher.Log("Opened " + exists.Exe + " " + args);
		}
		// Counted whether the Pokédex was opened now or only brought to the front; the watcher
		// takes it off the count when that process ends.
		var watched = running; // counted among the open Pokédex windows, whatever this copy's folder is (the install can change it)
		playing++;
		new Thread(() =>
		{
			try { watched.WaitForExit(); } catch (Exception) { }
			try { watched.Dispose(); } catch (Exception) { }
			Ui(() =>
			{
				playing--;
				// ComeBack does nothing unless the window was hidden for play.
				if (playing <= 0) ComeBack(); // the launcher's window comes back once the last Pokédex is closed
				if (pageReady && job == null) SendState();
			});
		}) { IsBackground = true }.Start(); // nothing else is waiting for this process to end
		SendState();
		// The page's games buttons blank while the Pokédex runs: the window shows them
		// again when the Pokédex's window is gone (or when the work is over).
		var after = Launcher.Settings.AfterPlay;
		if (after == "hide" || after == "close")
		{
			if (job != null || confirming)
			{
				// A download, or the question about it, waits for a button: the window
				// is not hidden under it, only minimised.
				WindowState = FormWindowState.Minimized;
			}
			else
			{
				// The Pokédex is a fraction away at most: the request goes out first, and the
				// window follows it after. Never meanwhile: a window put away at once has its
				// buttons back in the page (they are outside the web view), and the click
				// there asks for a taskbar preview.
				var timer = new System.Windows.Forms.Timer { Interval = 400 };
				timer.Tick += (s, e) =>
				{
					timer.Stop();
					timer.Dispose();
					if (job != null || confirming)
					{ // a download the person started since (or the question about it): the window is only minimised
						WindowState = FormWindowState.Minimized;
						return;
					}
					if (after == "close") Close();
					else GoHide();
				};
				timer.Start();
			}
		}
	}

	// Hiding keeps the taskbar button and each window's position (Hide, not Minimize:
	// the Pokédexes are separate processes, and the launcher's window does not get in
	// their way; only the window that is about to be put away must not look busy).
	void GoHide()
	{
		// A Pokédex that closed within those 400 ms leaves playing at zero, and the window stays
		// on the screen.
		if (hiddenForPlay || !Visible || playing <= 0) return; // none left (closed on their own): this one stays
		hiddenForPlay = true;
		WriteWindowFile(); // a second launch must recognise it as this window, hidden
		Hide();
		Launcher.Log("Hidden while the Pokédex is open");
	}

	// The hidden window is shown again and brought to the front.
	void ComeBack()
	{
		if (!hiddenForPlay) return;
		hiddenForPlay = false;
		WriteWindowFile();
		Show();
		if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
		try
		{
			// The window that managed to come back: brought up over the maximised
			// Pokédex (set, then taken off, so the ones below come up too).
			Native.SetWindowPos(Handle, (IntPtr)(-1), 0, 0, 0, 0, 0x2 | 0x1 | 0x40); // HWND_TOPMOST, no move
			Native.SetWindowPos(Handle, (IntPtr)(-2), 0, 0, 0, 0, 0x2 | 0x1 | 0x40); // HWND_NOTOPMOST: back, over the rest
		}
		catch (Exception) { }
		Activate();
		Native.SetForegroundWindow(Handle);
		Launcher.Log("Back on the screen");
	}

	void Open(string what, Dictionary<string, object> msg)
	{
		switch (what)
		{
			case "installFolder":
				{
					var beta = IsBeta(msg);
					NotWhileInstalling(beta);
					var copy = PokedexCopy.Find(beta);
					if (copy == null) throw new LauncherException(Launcher.T("This version isn't installed.", "Esta versión no está instalada."));
					Explore(copy.Folder);
					break;
				}
			case "dataFolder":
				{
					var beta = IsBeta(msg);
					var copy = PokedexCopy.Find(beta);
					// With no copy installed, the channel's usual data folder is opened, since
					// data may outlive an install.
					var data = copy != null ? copy.DataDir : (beta ? Copies.BetaDataDir : Copies.NormalDataDir);
					if (!Directory.Exists(data)) throw new LauncherException(Launcher.T("Nothing has been saved there yet.", "Aún no se ha guardado nada ahí."));
					Explore(data);
					break;
				}
			case "launcherFolder":
				Explore(Path.GetDirectoryName(Launcher.Exe));
				break;
			case "site":
				Browse(Launcher.Site);
				break;
			case "early":
				Browse(Launcher.Site + "early/");
				break;
			case "web":
				Browse(Launcher.Site + "web/");
				break;
			case "log":
				// /select opens the log's folder with the log file picked out.
				Process.Start("explorer.exe", "/select,\"" + Launcher.LogFile + "\"");
				break;
			default:
				throw new LauncherException("Unknown place to open: " + (what ?? "(none)"));
		}
	}

	static void Explore(string folder)
	{
		Process.Start("explorer.exe", "\"" + folder + "\"");
	}

	static void Browse(string url)
	{
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); // a web address opens in the browser
	}

	void UninstallCopy(bool beta)
	{
		NotWhileInstalling(beta);
		var copy = PokedexCopy.Find(beta);
		if (copy == null) throw new LauncherException(Launcher.T("This version isn't installed.", "Esta versión no está instalada."));
		if (copy.Uninstaller == null)
			throw new LauncherException(Launcher.T("This Pokédex has no uninstaller (it wasn't installed by the launcher or Pokédex Setup). You can delete its folder yourself: ",
				"Este Pokédex no tiene desinstalador (no lo instaló el launcher ni Pokédex Setup). Puedes borrar su carpeta tú: ") + copy.Folder);
		var uninstaller = Process.Start(new ProcessStartInfo(copy.Uninstaller, "/uninstall")
		{
			UseShellExecute = false,
			WorkingDirectory = Path.GetTempPath() // the uninstaller copies itself away and clears the folder
		});
		Launcher.Log("Started " + copy.Uninstaller + " /uninstall");
		// Its copy of itself (PokedexUninstall-*.exe) is deleted after it runs: the page
		// is up to date again once that has happened.
		new Thread(() =>
		{
			try
			{
				uninstaller.WaitForExit();
				// Any process whose name starts with PokedexUninstall- counts. Checked once a
				// second for at most 30 minutes, then the page is refreshed anyway.
				var deadline = DateTime.Now.AddMinutes(30); // no one leaves that window open that long
				Thread.Sleep(500); // give the helper a moment to start
				while (DateTime.Now < deadline && Array.Exists(Process.GetProcesses(),
					p => p.ProcessName.StartsWith("PokedexUninstall-", StringComparison.OrdinalIgnoreCase)))
					Thread.Sleep(1000);
			}
			catch (Exception) { }
			// Sent whatever happened above, so the page always shows the install state after an
			// uninstall.
			Ui(() => SendState()); // the page is up to date again
		}) { IsBackground = true }.Start(); // nothing else is waiting for the uninstaller to finish
	}

	// Launched as a new process: the launcher's folder (running files included)
	// has to be removable afterwards.
	void UninstallLauncher()
	{
		if (job != null || confirming) throw new LauncherException(Launcher.T("Wait for the install to finish first.", "Espera a que termine la instalación."));
		// --close carries this process's id to the new process.
		Process.Start(new ProcessStartInfo(Launcher.Exe, "--uninstall-launcher --close " + Process.GetCurrentProcess().Id)
		{
			UseShellExecute = false,
			WorkingDirectory = Path.GetTempPath()
		});
	}

	void SaveSettings(Dictionary<string, object> msg)
	{
		object nested;
		var d = msg.TryGetValue("settings", out nested) ? nested as Dictionary<string, object> : null;
		if (d == null) throw new LauncherException("A settings message needs settings: {type:\"settings\", settings:{…}}.");
		// The shortcut is only touched when the setting actually changed. A failure there leaves
		// the saved setting as it is and still sends the state.
		var desktop = Launcher.Settings.DesktopShortcut;
		Launcher.Settings.Apply(d);
		Launcher.Settings.Save();
		// Applied after saving, so the next state already carries the new language.
		Launcher.SetLanguage(Launcher.Settings.Lang); // "auto" means this PC's language (and its differences)
		if (Launcher.Settings.DesktopShortcut != desktop)
			try { SelfInstall.DesktopShortcut(Launcher.Settings.DesktopShortcut); }
			catch (Exception e) { Launcher.Log("Changing the Desktop shortcut failed: " + e); SendError("settings", null, Launcher.T("Couldn't change the Desktop shortcut: ", "No se pudo cambiar el acceso directo del Escritorio: ") + e.Message, false); }
		SendState();
	}
}
