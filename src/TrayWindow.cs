/*
 * Shows a notification-area icon whose menu starts, stops, rescans and quits the server and opens
 * the web UI, logs and data folder. Show runs a hidden form with its own message loop on a
 * background thread. The form owns the NotifyIcon and turns each menu click, matched by label text
 * from Tray.Menu, into a call on the supplied start, stop and quit delegates or on Tray's HTTP
 * helpers. Server state is checked each time with Tray.Running, an HTTP probe of the configured
 * URL, and results are reported through Say in the tooltip and the log.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Flex;

/// <summary>
/// Notification-area icon with a context menu for controlling the server.
/// </summary>
class TrayWindow
{
    /// <summary>
    /// Returns at once, while Application.Run keeps the new thread pumping messages until the form
    /// closes. The thread is a background thread, so it won't keep the process alive, and a failure
    /// to create the UI is only written to the console.
    /// </summary>
    public static void Show(string url, string dataDir, Action start, Action stop, Action quit)
    {
        new Thread(() =>
        {
            try
            {
                Application.Run(new TrayForm(url, dataDir, start, stop, quit));
            }
            catch (Exception ex)
            {
                Console.WriteLine("tray icon unavailable: " + ex.Message);
            }
        })
        { IsBackground = true }.Start();
    }

    private class TrayForm : Form
    {
        private NotifyIcon icon;
        private ToolStripMenuItem startItem;
        private ToolStripMenuItem stopItem;
        private Tray tray;
        private string dir;
        private Action start;
        private Action stop;
        private Action quit;
        /// <summary>
        /// Tick count of the last accepted web UI open, used for the 600 ms debounce.
        /// </summary>
        private long _lastOpenMs;

        public TrayForm(string url, string dataDir, Action startAction, Action stopAction, Action quitAction)
        {
            tray = new Tray(url);
            dir = dataDir;
            start = startAction;
            stop = stopAction;
            quit = quitAction;

            Name = "FlexTrayOwner";
            Text = "Flex Server tray";

            // The form only hosts the icon: kept out of the taskbar, fully
            // transparent, minimized, tiny and off-screen.
            ShowInTaskbar = false;
            Opacity = 0D;
            WindowState = FormWindowState.Minimized;
            Location = new Point(-4000, -4000);
            Size = new Size(1, 1);

            icon = new NotifyIcon();
            icon.Icon = TrayIcon();
            icon.Text = "Flex Server";

            var menu = new ContextMenuStrip();
            // Labels must match those tested in MenuClick. A "-" becomes a separator, and the
            // Start and Stop items are kept for RefreshState.
            foreach (string label in Tray.Menu())
            {
                if (label == "-")
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                var item = new ToolStripMenuItem(label);
                item.Click += MenuClick;
                if (label == "Start") startItem = item;
                if (label == "Stop") stopItem = item;
                menu.Items.Add(item);
            }
            // Each time the menu opens the server is probed, so the enabled items reflect the
            // moment of the click.
            menu.Opening += (_, __) => RefreshState();

            icon.ContextMenuStrip = menu;
            icon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) OpenWebUi();
            };
            icon.Visible = true;

            // Running makes an HTTP request with a three-second timeout, and it is made twice
            // here.
            Log.Info("tray icon shown (" + (tray.Running() ? "listening" : "stopped") + ")");

            Say(tray.Running() ? "listening" : "stopped");

            try
            {
                icon.BalloonTipTitle = "Flex Server is running";
                icon.BalloonTipText = "Left-click the icon to open the web UI. Right-click for Start, Stop, Update libraries and Quit.";
                icon.ShowBalloonTip(8000);
            }
            catch (Exception)
            {
                // Some desktops ignore balloon tips outright; the icon is enough.
            }
        }

        /// <summary>
        /// Uses the system's small icon width, at least 16 pixels. It tries flex.ico beside the
        /// executable, then the icon embedded in the running executable, then the stock application
        /// icon, and each failure falls through silently.
        /// </summary>
        private static Icon TrayIcon()
        {
            int s = Math.Max(16, SystemInformation.SmallIconSize.Width);

            string file = Path.Combine(AppContext.BaseDirectory, "flex.ico");
            if (File.Exists(file))
            {
                try
                {
                    return new Icon(file, s, s);
                }
                catch (Exception)
                {
                }
            }

            // Fall back to our own executable's embedded icon, then the system's.
            try
            {
                Icon? own = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName);
                if (own != null)
                {
                    return own;
                }
            }
            catch (Exception)
            {
            }

            return new Icon(SystemIcons.Application, 32, 32);
        }

        /// <summary>
        /// Dispatches on the clicked item's text, so a label changed in Tray.Menu stops working
        /// until this chain is updated. Start and Stop check the server first and report its state
        /// instead of acting twice.
        /// </summary>
        private void MenuClick(object? sender, EventArgs e)
        {
            string label = "";
            var item = sender as ToolStripMenuItem;
            if (item != null) label = item.Text;

            if (label == "Start")
            {
                if (tray.Running())
                {
                    Say("already listening");
                }
                else
                {
                    try { start(); Say("server started"); }
                    catch (Exception ex) { Say("start failed: " + ex.Message); }
                }
            }
            else if (label == "Stop")
            {
                if (!tray.Running())
                {
                    Say("already stopped");
                }
                else
                {
                    try { stop(); Say("server stopped"); }
                    catch (Exception ex) { Say("stop failed: " + ex.Message); }
                }
            }
            else if (label == "Update libraries")
            {
                // Asks a running server to rescan its libraries.
                bool ok = tray.Scan();
                // Scan is false for any reply without "scanning", including the empty reply from a
                // failed request, and all of these are reported as stopped.
                Say("Update libraries: " + (ok ? "scanning" : "server is stopped"));
            }
            else if (label == "Open web UI")
            {
                OpenWebUi();
            }
            else if (label == "Open logs")
            {
                OpenFolder(Path.Combine(dir, "logs"));
            }
            else if (label == "Open data folder")
            {
                OpenFolder(dir);
            }
            else if (label == "Quit")
            {
                // quit runs first. Hiding the icon before Close keeps it from lingering, and
                // closing the form ends Application.Run on the tray thread.
                quit();
                icon.Visible = false;
                Close();
            }
        }

        private void RefreshState()
        {
            // One probe sets both items: Start is enabled only while nothing answers, and Stop
            // only while something does.
            bool running = tray.Running();
            if (startItem != null) startItem.Enabled = !running;
            if (stopItem != null) stopItem.Enabled = running;
            icon.Text = running ? "Flex Server - listening" : "Flex Server - stopped";
            var old = icon.Icon;
            icon.Icon = TrayIcon();
            old?.Dispose(); // a fresh icon each time, so the one it replaces is released
        }

        private void OpenWebUi()
        {
            long now = Environment.TickCount64;
            // Clicks within 600 ms of the last accepted one are ignored, so clicks at 10,000 and
            // 10,400 ms open the page once.
            if (now - _lastOpenMs < 600) return;
            _lastOpenMs = now;

            // A stopped server is started first, then the page is opened.
            if (!tray.Running())
            {
                try
                {
                    start();

                    // Wait up to three seconds for it to answer.
                    for (int i = 0; i < 20 && !tray.Running(); i++)
                    {
                        Thread.Sleep(150);
                    }
                }
                catch (Exception ex)
                {
                    Say("start failed: " + ex.Message);
                }
            }

            // The page opens even if start failed or the server did not answer in time.
            string url = WebUiUrl();
            Log.Info("tray: opening web UI at " + url);
            OpenUrl(url);
        }

        private string WebUiUrl()
        {
            return Tray.WebUrl(new Uri(tray.Url).Port);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No browser association; the icon still does whatever else was asked.
            }
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // Creating the folder first lets a fresh data directory open instead of failing.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Nothing to open; not worth taking the icon down for.
            }
        }

        /// <summary>
        /// Shows a message in the icon's tooltip, adds a balloon for messages
        /// too long for the tooltip, and logs it.
        /// </summary>
        private void Say(string text)
        {
            if (icon == null) return;
            // For example, a 70-character message shows its first 57 characters plus "...", 60 in
            // all, which makes the tooltip 74 characters with its prefix; the full text goes to a
            // balloon.
            string shown = text.Length > 60 ? text[..57] + "..." : text;
            icon.Text = "Flex Server - " + shown;

            if (text.Length > 60)
            {
                try
                {
                    icon.BalloonTipTitle = "Flex Server";
                    icon.BalloonTipText = text;
                    icon.ShowBalloonTip(10000);
                }
                catch (Exception)
                {
                }
            }
            Log.Info("tray: " + text);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposing the icon removes it from the notification area when the form closes.
            if (icon != null)
            {
                icon.Visible = false;
                icon.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
