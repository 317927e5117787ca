/*
 * Hosts a WebView2 page served from an embedded HTML resource, and switches one borderless Windows
 * Forms window between a fixed-size login shell and a resizable chat frame. The page drives the
 * window through JSON web messages handled by HandleWebMessage: dragging, minimizing, maximizing,
 * closing, mode switches, login scaling, update checks, screenshots and cache access, with replies
 * posted back under the same requestId. SetWindowMode, WndProc's DPI handling and UpdateLoginScale
 * all size the window through LoginSize, ChatMinimumSize and FitBounds, and the shared chatMode
 * and loginContentScale fields decide which rules apply. Per-account image files and a
 * DPAPI-encrypted login file live under the program folder, while the remembered chat size and the
 * WebView profile live under local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class ChatWindow : Form
{
    /// <summary>
    /// Every page URL is built from this scheme and authority; IsTrusted compares a URL's authority
    /// part to it exactly, so adding a port or path here changes which URLs match.
    /// </summary>
    const string Origin = "https://chat-service.example";
    /// <summary>
    /// Compared case-insensitively with the hex hash string of a server certificate that failed
    /// validation; a match makes WebView2 accept that certificate.
    /// </summary>
    const string PinnedThumbprint = "b909cd94c4ed50ad1e2017296649ca0ea54d29c8";
    const int DefaultDpi = 96;
    /// <summary>
    /// Login content size in CSS pixels at scale 1; LoginSize multiplies it by DPI and page zoom.
    /// </summary>
    const int LoginWidth = 568;
    const int LoginHeight = 424;

    readonly string programFolder;
    readonly WebView2 view;
    readonly System.Web.Script.Serialization.JavaScriptSerializer json;
    readonly string sizeFile;
    /// <summary>
    /// 1 for the first running instance, 2 when another process with the same name exists; it picks
    /// the size file and the window query value.
    /// </summary>
    readonly int slot;
    /// <summary>
    /// False in the login shell, true in the chat frame; SetWindowMode sets it before changing the
    /// border style, so the style computed through CreateParams already reflects the new mode.
    /// </summary>
    bool chatMode;
    /// <summary>
    /// Last maximized state posted to the page; null makes the next ReportWindowState post
    /// regardless.
    /// </summary>
    bool? reportedMaximized;
    /// <summary>
    /// Page zoom with the DPI factor divided out, so the page's zoom equals loginContentScale × dpi
    /// / 96; starts at 1.
    /// </summary>
    double loginContentScale;

    protected override CreateParams CreateParams {
        get {
            var result = base.CreateParams;
            // In chat mode these style bits are removed from every handle the form creates, while
            // the sizable border set in SetWindowMode keeps resizing; WndProc then reclaims the
            // remaining frame area.
            if (chatMode) result.Style &= ~0x00C00000;
            return result;
        }
    }

    /// <summary>
    /// Returns false when DWM rejects the first attribute call, letting ApplyLoginCorners fall back
    /// to a clipping region. Login passes value 2 with a one-pixel frame extension on every side;
    /// chat passes 0 with zero margins. Attribute 34 is then given the value named noBorderColor,
    /// and that result is ignored.
    /// </summary>
    bool UseSystemCorners(bool login) {
        int value = login ? 2 : 0;
        if (DwmSetWindowAttribute(Handle, 33, ref value, sizeof(int)) != 0) return false;
        var margins = login ? new Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 } : new Margins();
        DwmExtendFrameIntoClientArea(Handle, ref margins);
        int noBorderColor = -2;
        DwmSetWindowAttribute(Handle, 34, ref noBorderColor, sizeof(int));
        return true;
    }

    /// <summary>
    /// Falls back to 96 when the call returns 0 or the function is missing from user32, so callers
    /// always get a positive DPI.
    /// </summary>
    int WindowDpi() {
        try { uint result = GetDpiForWindow(Handle); return result == 0u ? DefaultDpi : (int)result; }
        catch (EntryPointNotFoundException) { return DefaultDpi; }
    }

    /// <summary>
    /// Rounds value × dpi / sourceDpi to the nearest pixel, capped at int.MaxValue; 520 at 144 DPI
    /// gives 780, and 1100 saved at 120 DPI shown at 96 gives 880.
    /// </summary>
    static int ScalePixels(int value, int dpi, int sourceDpi = DefaultDpi) {
        return (int)Math.Min(int.MaxValue, Math.Round(value * (double)dpi / sourceDpi));
    }

    Size LoginSize(Rectangle workArea, int dpi) {
        // Combines DPI and page zoom; at 144 DPI with loginContentScale 1 the scale is 1.5.
        double scale = dpi * loginContentScale / DefaultDpi;
        // Never create a shell larger than the screen.
        int width = Math.Min((int)Math.Ceiling(LoginWidth * scale), workArea.Width);
        // If the width had to shrink to 540 CSS pixels or less, the taller 488 layout is used,
        // otherwise 424. At scale 1.5 on a 1280-wide area the width is 852, 852 / 1.5 = 568, so
        // the height is 636; at scale 2.5 the width clamps to 1280, 512 ≤ 540, so the height is
        // 1220.
        int cssHeight = width / scale <= 540 ? 488 : LoginHeight;
        int height = Math.Min((int)Math.Ceiling(cssHeight * scale), workArea.Height);
        return new Size(width, height);
    }

    /// <summary>
    /// Ignored in chat mode, while minimized or maximized, or for zooms outside 0.25–16. It divides
    /// out the DPI, so zoom 1.5 at 144 DPI stores 1.0 and the size matches a plain 144 DPI login.
    /// </summary>
    void UpdateLoginScale(double webScale) {
        if (chatMode || WindowState != FormWindowState.Normal || webScale < 0.25 || webScale > 16) return;
        int dpi = WindowDpi();
        loginContentScale = webScale * DefaultDpi / dpi;
        Rectangle area = Screen.FromHandle(Handle).WorkingArea;
        Size target = LoginSize(area, dpi);
        // Returns before moving or rebuilding corners when the size already matches.
        if (target == ClientSize) return;
        // These offsets keep the centre fixed: growing by 100 pixels moves Left back by 50.
        var bounds = new Rectangle(
            Left + (Width - target.Width) / 2,
            Top + (Height - target.Height) / 2,
            target.Width,
            target.Height);
        Bounds = FitBounds(bounds, area);
        ApplyLoginCorners(dpi);
    }

    /// <summary>
    /// 520×400 at 96 DPI, scaled and never larger than the work area, so the window can still fit.
    /// </summary>
    static Size ChatMinimumSize(Rectangle workArea, int dpi) {
        return new Size(
            Math.Min(ScalePixels(520, dpi), workArea.Width),
            Math.Min(ScalePixels(400, dpi), workArea.Height));
    }

    /// <summary>
    /// Shrinks to the work area, then slides inside it, with the left and top edges winning. Width
    /// 900 at Left 1500 in a 0–1920 area moves to Left 1020.
    /// </summary>
    static Rectangle FitBounds(Rectangle bounds, Rectangle workArea) {
        int width = Math.Min(bounds.Width, workArea.Width);
        int height = Math.Min(bounds.Height, workArea.Height);
        int left = Math.Max(workArea.Left, Math.Min(bounds.Left, workArea.Right - width));
        int top = Math.Max(workArea.Top, Math.Min(bounds.Top, workArea.Bottom - height));
        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Uses the current Width and Height, so the size must be set first.
    /// </summary>
    void CenterOn(Rectangle workArea) {
        Location = new Point(
            workArea.Left + (workArea.Width - Width) / 2,
            workArea.Top + (workArea.Height - Height) / 2);
    }

    /// <summary>
    /// Drops any old clipping region before trying DWM corners, so a region never lingers over
    /// system rounding. On the fallback, 36 pixels at 96 DPI is the arc's bounding box, so the
    /// visible radius is half of it, capped by the shorter client side.
    /// </summary>
    void ApplyLoginCorners(int dpi) {
        var oldRegion = Region;
        Region = null;
        if (oldRegion != null) oldRegion.Dispose();
        if (UseSystemCorners(true)) return;
        int clientWidth = ClientSize.Width;
        int clientHeight = ClientSize.Height;
        int radius = Math.Min(ScalePixels(36, dpi), Math.Min(clientWidth, clientHeight));
        // A zero-size client area gives radius 0, and no region is built.
        if (radius <= 0) return;
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(clientWidth - radius, 0, radius, radius, 270, 90);
            path.AddArc(clientWidth - radius, clientHeight - radius, radius, radius, 0, 90);
            path.AddArc(0, clientHeight - radius, radius, radius, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
    }

    protected override void WndProc(ref Message message) {
        // Applies only to the form of the message carrying a rectangle, and only while not
        // maximized; maximized windows keep the default calculation.
        if (chatMode && message.Msg == WmNcCalcSize && message.LParam != IntPtr.Zero && !IsZoomed(message.HWnd)) {
            // Restored windows would otherwise render system title/borders. Keep the Windows resize grip,
            // but tell Windows the client area includes every pixel.
            int oldTop = Marshal.ReadInt32(message.LParam, 4);
            base.WndProc(ref message);
            Marshal.WriteInt32(message.LParam, 4, oldTop);
            message.Result = IntPtr.Zero;
            return;
        }
        if (message.Msg != WmDpiChanged) { base.WndProc(ref message); return; }
        // For a DPI change, LParam holds the suggested new window rectangle and WParam's low word
        // holds the new DPI.
        var proposed = (WindowRect)Marshal.PtrToStructure(message.LParam, typeof(WindowRect));
        Rectangle proposedBounds = Rectangle.FromLTRB(
            proposed.Left, proposed.Top, proposed.Right, proposed.Bottom);
        int messageDpi = (int)(message.WParam.ToInt64() & 0xffff);
        // The work area comes from the monitor of the suggested rectangle.
        Rectangle workArea = Screen.FromRectangle(proposedBounds).WorkingArea;
        base.WndProc(ref message);
        if (chatMode) MinimumSize = ChatMinimumSize(workArea, messageDpi);
        if (WindowState != FormWindowState.Normal) return;
        // Login size is recomputed for the new DPI; chat keeps the suggested size, only clamped.
        if (!chatMode) proposedBounds.Size = LoginSize(workArea, messageDpi);
        Bounds = FitBounds(proposedBounds, workArea);
        // The clipping region is in pixels, so it is rebuilt for the new size.
        if (!chatMode) ApplyLoginCorners(messageDpi);
    }

    /// <summary>
    /// Posts only in chat mode once the WebView is ready, and only when the state changed, unless
    /// forced; Resize calls it unforced, so repeated resizes while maximized post once.
    /// </summary>
    void ReportWindowState(bool force = false) {
        if (!chatMode || view == null || view.CoreWebView2 == null) return;
        bool maximized = WindowState == FormWindowState.Maximized;
        if (!force && reportedMaximized.HasValue && reportedMaximized.Value == maximized) return;
        reportedMaximized = maximized;
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "windowState", maximized }));
    }

    void SaveChatSize() {
        // Do not remember the maximized/minimized screen size as the chat
        // window's future restored size.
        var size = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
        // Stores "width,height,dpi" so SetWindowMode can rescale if the DPI differs next time;
        // IOException is swallowed.
        try { File.WriteAllText(sizeFile, size.Width + "," + size.Height + "," + WindowDpi()); } catch (IOException) { }
    }

    /// <summary>
    /// A chat request while already in chat only re-posts the window state; a login request from
    /// login reruns the full login setup, re-centring the window.
    /// </summary>
    void SetWindowMode(bool chat) {
        if (chatMode && !chat) SaveChatSize();
        if (chatMode && chat) { ReportWindowState(true); return; }
        // Read before the reset, from the monitor the window is on now.
        Rectangle area = Screen.FromHandle(Handle).WorkingArea;
        int dpi = WindowDpi();
        chatMode = chat;
        // Cleared so the first report in the new mode is always posted.
        reportedMaximized = null;
        WindowState = FormWindowState.Normal;
        FormBorderStyle = chat ? FormBorderStyle.Sizable : FormBorderStyle.None;
        MaximizeBox = chat;
        MinimizeBox = chat;
        MinimumSize = chat ? ChatMinimumSize(area, dpi) : Size.Empty;
        if (!chat) {
            int noBackdrop = 1;
            // Attribute 38 gets the value named noBackdrop here and transientBackdrop in chat
            // mode.
            DwmSetWindowAttribute(Handle, 38, ref noBackdrop, sizeof(int));
            // With no border, the client size equals the window size LoginSize computes.
            ClientSize = LoginSize(area, dpi);
            CenterOn(area);
            ApplyLoginCorners(dpi);
            return;
        }
        UseSystemCorners(false);
        int transientBackdrop = 3;
        DwmSetWindowAttribute(Handle, 38, ref transientBackdrop, sizeof(int));
        // Chat uses DWM corners, so the login clipping region is removed and disposed.
        var oldRegion = Region;
        Region = null;
        if (oldRegion != null) oldRegion.Dispose();
        // Default 1100×780 at 96 DPI when no valid size file exists.
        int width = ScalePixels(1100, dpi);
        int height = ScalePixels(780, dpi);
        if (File.Exists(sizeFile)) {
            // A two-field file, or any other field count besides three, or a bad third field,
            // counts as saved at the current DPI; "1375,975,120" at 96 DPI gives 1100×780.
            string[] parts = File.ReadAllText(sizeFile).Trim().Split(',');
            int parsedWidth, parsedHeight;
            if (parts.Length >= 2 && int.TryParse(parts[0], out parsedWidth) &&
                int.TryParse(parts[1], out parsedHeight) && parsedWidth > 0 && parsedHeight > 0) {
                int sourceDpi;
                if (parts.Length != 3 || !int.TryParse(parts[2], out sourceDpi) || sourceDpi <= 0) sourceDpi = dpi;
                width = ScalePixels(parsedWidth, dpi, sourceDpi);
                height = ScalePixels(parsedHeight, dpi, sourceDpi);
            }
        }
        // Clamped to the work area; MinimumSize above never exceeds it either.
        Size = new Size(Math.Min(width, area.Width), Math.Min(height, area.Height));
        // Normal chat windows stay screen-centered.
        CenterOn(area);
        ReportWindowState(true);
    }

    /// <summary>
    /// Builds the window in login mode first; the WebView is initialised only when the form is
    /// first shown.
    /// </summary>
    public ChatWindow() {
        programFolder = AppDomain.CurrentDomain.BaseDirectory;
        view = new WebView2 { Dock = DockStyle.Fill };
        json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        loginContentScale = 1;
        // The count includes this process, so any second concurrent instance gets slot 2 and its
        // own size file.
        slot = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1 ? 2 : 1;
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syralio");
        sizeFile = Path.Combine(local, slot == 2 ? "window-size-second.txt" : "window-size.txt");
        Text = "绒友";
        // The icon is cloned so the form keeps its own copy after the stream and the stream-backed
        // icon are disposed.
        using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("rongyou.ico"))
        using (var icon = new Icon(iconStream)) Icon = (Icon)icon.Clone();
        // DPI scaling is done by hand through WindowDpi and ScalePixels.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        // Placing the window on the cursor's monitor first means SetWindowMode, which reads the
        // monitor from the handle, centres the login shell there too.
        CenterOn(Screen.FromPoint(Cursor.Position).WorkingArea);
        Resize += (sender, args) => ReportWindowState();
        // Only chat mode writes the size file.
        FormClosed += (sender, args) => { if (chatMode) SaveChatSize(); };
        SetWindowMode(false);
        Controls.Add(view);
        Shown += async (sender, args) => {
            await Initialize(local);
        };
    }

    /// <summary>
    /// Creates a WebView2 environment with a profile under local application data and background
    /// throttling switched off, then attaches certificate, navigation, popup, message and
    /// permission handlers before navigating. The two bundled URLs are answered from the embedded
    /// resource by HostedPageLoader.
    /// </summary>
    async Task Initialize(string local) {
        try {
            var options = new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-features=CalculateNativeWinOcclusion");
            var loader = new HostedPageLoader();
            // The loader needs the environment to build responses, so it is set before its handler
            // is attached.
            loader.environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(local, "NativeWebViewProfile"), options);
            await view.EnsureCoreWebView2Async(loader.environment);
            view.DefaultBackgroundColor = Color.FromArgb(247, 248, 250);
            // Accepts a certificate error only when the hash string equals PinnedThumbprint;
            // otherwise Action keeps its default.
            view.CoreWebView2.ServerCertificateErrorDetected += (sender, args) => {
                var cert = args.ServerCertificate == null ? null : args.ServerCertificate.ToX509Certificate2();
                if (cert != null && string.Equals(cert.GetCertHashString(), PinnedThumbprint, StringComparison.OrdinalIgnoreCase))
                    args.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            };
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Cancels every navigation except to the two bundled URLs.
            view.CoreWebView2.NavigationStarting += (sender, args) => args.Cancel = !IsBundledPage(args.Uri);
            // Marking the request handled without supplying a window stops popups.
            view.CoreWebView2.NewWindowRequested += (sender, args) => args.Handled = true;
            view.CoreWebView2.WebMessageReceived += HandleWebMessage;
            view.CoreWebView2.PermissionRequested += HandleMicrophonePermission;
            // Runs before page scripts in every document, exposing desktop flags and the assembly
            // version.
            await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.rongyouFramelessLogin = true; window.__desktopUpdater = true; window.__desktopClient = true; window.__desktopCommunity = true; window.__appVersion = '" +
                Assembly.GetExecutingAssembly().GetName().Version + "';");
            // Only document requests under Origin reach the loader.
            view.CoreWebView2.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.Document);
            view.CoreWebView2.WebResourceRequested += loader.HandleRequested;
            // The query value is the slot, so each instance loads its own bundled URL.
            view.CoreWebView2.Navigate(Origin + "/?window=" + slot);
        } catch (Exception ex) {
            // Shows the innermost exception's message; the window stays open with an empty view.
            MessageBox.Show(this, ex.GetBaseException().Message, "绒友");
        }
    }

    /// <summary>
    /// Other permission kinds keep WebView2's default handling. Microphone access is denied unless
    /// in chat mode, the top document is bundled, the requester's authority equals Origin and a
    /// user gesture started it; otherwise the user is asked on the UI thread.
    /// </summary>
    void HandleMicrophonePermission(object sender, CoreWebView2PermissionRequestedEventArgs args) {
        if (args.PermissionKind != CoreWebView2PermissionKind.Microphone) return;
        // Reset first so an early denial is never stored.
        args.SavesInProfile = false;
        if (!chatMode || !IsBundledPage(view.CoreWebView2.Source) || !IsTrusted(args.Uri) || !args.IsUserInitiated) {
            args.State = CoreWebView2PermissionState.Deny;
            return;
        }
        // The deferral keeps the request pending while the dialog runs; finally completes it even
        // if the dialog throws.
        var deferral = args.GetDeferral();
        BeginInvoke(new Action(() => {
            try {
                bool accepted = MessageBox.Show(this, "允许绒友在录音时使用麦克风？允许后将记住此选择。", "麦克风权限", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                args.SavesInProfile = accepted;
                args.State = accepted ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            } finally { deferral.Complete(); }
        }));
    }

    /// <summary>
    /// Exact string comparison, so any extra parameter or fragment fails to match.
    /// </summary>
    static bool IsBundledPage(string url) {
        return url == Origin + "/?window=1" || url == Origin + "/?window=2";
    }

    /// <summary>
    /// Compares only the part up to the authority, ordinally, so any path on Origin matches while
    /// another scheme or port does not.
    /// </summary>
    static bool IsTrusted(string url) {
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
            string.Equals(uri.GetLeftPart(UriPartial.Authority), Origin, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts messages only from a bundled page and dispatches on "operation"; window operations
    /// act at once, while update, screenshot and cache operations reply with the same requestId.
    /// Unparseable JSON or a null payload is dropped silently.
    /// </summary>
    async void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        if (!IsBundledPage(args.Source)) return; // Cache must never be reachable from a remote document.
        Dictionary<string, object> request;
        try { request = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson); } catch (ArgumentException) { return; }
        if (request == null) return;
        string operation = Value(request, "operation");
        // Both act only while the left button is still down; a top-edge resize is allowed only in
        // a normal chat window.
        if (operation == "windowDrag" || operation == "windowResizeTop") {
            bool top = operation == "windowResizeTop";
            if ((!top || (chatMode && WindowState == FormWindowState.Normal)) &&
                (Control.MouseButtons & MouseButtons.Left) != 0) {
                Point point = Cursor.Position;
                // Packs screen coordinates into 16-bit halves; negative coordinates keep their low
                // 16 bits.
                int lParam = (ushort)point.X | ((ushort)point.Y << 16);
                ReleaseCapture();
                // Releasing the WebView's capture first lets Windows run its own move (hit value
                // 2) or top-edge resize (12) loop.
                SendMessage(Handle, 0xA1, new IntPtr(top ? 12 : 2), new IntPtr(lParam));
            }
        } else if (operation == "windowMinimize") {
            WindowState = FormWindowState.Minimized;
        } else if (operation == "windowToggleMaximize") {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        } else if (operation == "windowClose") {
            Close();
        } else if (operation == "windowLoginScale") {
            object scale;
            // Only int, double or decimal values are accepted; strings and other types are
            // ignored.
            if (request.TryGetValue("scale", out scale) && (scale is int || scale is double || scale is decimal))
                UpdateLoginScale(Convert.ToDouble(scale));
        } else if (operation == "windowLogin" || operation == "windowChat") {
            SetWindowMode(operation == "windowChat");
        } else if (operation == "checkUpdate") {
            string id = Value(request, "requestId");
            // The acknowledgement goes out before the check runs and only for a 1–12 digit id; the
            // check is queued with BeginInvoke either way.
            if (Regex.IsMatch(id, @"^[0-9]{1,12}$") && !IsDisposed) view.CoreWebView2.PostWebMessageAsJson(
                json.Serialize(new { requestId = id, ok = true }));
            BeginInvoke(new Action(CheckDesktopUpdate));
        } else if (operation == "screenshot") {
            string id = Value(request, "requestId");
            if (!Regex.IsMatch(id, @"^[0-9]{1,12}$")) return;
            // Blocks the UI thread in a modal overlay; an empty result is reported as ok false.
            string image = CaptureScreenshot();
            if (!IsDisposed) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { requestId = id, ok = !string.IsNullOrEmpty(image), result = image }));
        } else {
            string id = Value(request, "requestId");
            if (!Regex.IsMatch(id, @"^[0-9]{1,12}$")) return;
            try {
                // File work runs on the thread pool; the reply is posted after the await on the UI
                // thread, and any exception becomes ok false with no detail.
                string result = await Task.Run(() => AccessCache(request));
                if (!IsDisposed) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { requestId = id, ok = true, result }));
            } catch (Exception) {
                if (!IsDisposed) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { requestId = id, ok = false }));
            }
        }
    }

    /// <summary>
    /// Dims the whole virtual desktop with a topmost modal overlay, lets the user drag a rectangle,
    /// then hides the overlay and returns that area as a PNG data URL. Escape, a selection under 8
    /// pixels on either side, or a capture error gives an empty string.
    /// </summary>
    string CaptureScreenshot() {
        Rectangle screen = SystemInformation.VirtualScreen;
        using (var overlay = new Form()) {
            overlay.FormBorderStyle = FormBorderStyle.None;
            overlay.StartPosition = FormStartPosition.Manual;
            overlay.Bounds = screen;
            overlay.TopMost = true;
            overlay.ShowInTaskbar = false;
            overlay.BackColor = Color.Black;
            overlay.Opacity = 0.28;
            overlay.Cursor = Cursors.Cross;
            Point start = Point.Empty;
            Rectangle selection = Rectangle.Empty;
            bool dragging = false;
            // Coordinates are relative to the overlay, whose origin is the virtual screen's
            // top-left corner.
            overlay.MouseDown += (sender, e) => { if (e.Button == MouseButtons.Left) { dragging = true; start = e.Location; selection = new Rectangle(start, Size.Empty); overlay.Invalidate(); } };
            // Normalised, so dragging up or left still gives positive width and height.
            overlay.MouseMove += (sender, e) => { if (!dragging) return; selection = new Rectangle(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Abs(e.X - start.X), Math.Abs(e.Y - start.Y)); overlay.Invalidate(); };
            // Setting DialogResult closes the modal overlay.
            overlay.MouseUp += (sender, e) => { if (!dragging) return; dragging = false; if (selection.Width < 8 || selection.Height < 8) overlay.DialogResult = DialogResult.Cancel; else overlay.DialogResult = DialogResult.OK; };
            overlay.Paint += (sender, e) => { if (selection.Width <= 0 || selection.Height <= 0) return; using (var pen = new Pen(Color.White, 2)) e.Graphics.DrawRectangle(pen, selection); };
            overlay.KeyPreview = true;
            overlay.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) overlay.DialogResult = DialogResult.Cancel; };
            overlay.ShowDialog();
            // Checked again because closing any other way leaves DialogResult other than OK.
            if (overlay.DialogResult != DialogResult.OK || selection.Width < 8 || selection.Height < 8) return "";
            overlay.Hide();
            // Pumps pending messages and waits briefly so the hidden overlay is gone from the
            // screen before copying.
            Application.DoEvents(); Thread.Sleep(120);
            try {
                using (var image = new Bitmap(selection.Width, selection.Height))
                using (var graphics = Graphics.FromImage(image)) {
                    // Adds the virtual screen's offset back; with a monitor at X -1920, overlay X
                    // 100 becomes screen X -1820.
                    graphics.CopyFromScreen(screen.Left + selection.Left, screen.Top + selection.Top, 0, 0, selection.Size);
                    using (var memory = new MemoryStream()) { image.Save(memory, System.Drawing.Imaging.ImageFormat.Png); return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray()); }
                }
            } catch (Exception) { return ""; }
        }
    }

    void CheckDesktopUpdate() => DesktopUpdater.CheckInteractive(this, Origin);

    /// <summary>
    /// Stores page-supplied image data URLs as one file per message in a folder per five-digit
    /// account under the program folder. Login operations go to AccessLogin before the account
    /// check. Any invalid input throws InvalidDataException, reported as ok false.
    /// </summary>
    string AccessCache(Dictionary<string, object> request) {
        string account = Value(request, "account");
        string operation = Value(request, "operation");
        if (operation == "loginRead" || operation == "loginSave" || operation == "loginClear") return AccessLogin(request, operation, account);
        // Exactly five ASCII digits keeps path characters out of the folder name.
        if (!Regex.IsMatch(account, "^[0-9]{5}$")) throw new InvalidDataException();
        string root = Path.Combine(programFolder, "缓存");
        string folder = Path.Combine(root, account);
        // Created for every operation, including init, which does nothing else.
        Directory.CreateDirectory(folder);
        if (operation == "init") return null;
        if (operation == "clearCache") {
            // Login credentials live in the separate login.dat file and are
            // intentionally outside this per-account folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return null;
        }
        Guid id;
        // Re-formatting the parsed Guid makes the name canonical, so upper- and lower-case ids map
        // to the same file.
        if (!Guid.TryParseExact(Value(request, "messageId"), "D", out id)) throw new InvalidDataException();
        string file = Path.Combine(folder, id.ToString("D") + ".image");
        if (operation == "read") return File.Exists(file) ? File.ReadAllText(file) : null;
        if (operation != "write") throw new InvalidDataException();
        string image = Value(request, "image");
        // At most 14,000,000 characters, one of six image types, base64 payload; matching ignores
        // case.
        if (image.Length > 14000000 || !Regex.IsMatch(image, @"^data:image/(png|jpeg|gif|webp|bmp|avif);base64,[a-z0-9+/=]+$", RegexOptions.IgnoreCase)) throw new InvalidDataException();
        // First write wins. Never overwrite an existing file.
        if (File.Exists(file)) return null;
        // Writing to a unique temporary file and moving it into place means readers never see a
        // partial file.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, image);
            try { File.Move(temporary, file); }
            catch (IOException) { if (!File.Exists(file)) throw; }
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return null;
    }

    /// <summary>
    /// Keeps one saved credential in login.dat, encrypted for the current Windows user. loginRead
    /// returns the decrypted {account, password} JSON or null, loginClear deletes the file, and a
    /// save needs a five-digit account and a 6–128 character password.
    /// </summary>
    string AccessLogin(Dictionary<string, object> request, string operation, string account) {
        string root = Path.Combine(programFolder, "缓存");
        string file = Path.Combine(root, "login.dat");
        if (operation == "loginClear") { if (File.Exists(file)) File.Delete(file); return null; }
        if (operation == "loginRead") {
            if (!File.Exists(file)) return null;
            // Unprotect throws for a corrupt file or one encrypted by another user, which becomes
            // ok false.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
        }
        string password = Value(request, "password");
        if (!Regex.IsMatch(account, "^[0-9]{5}$") || password.Length < 6 || password.Length > 128) throw new InvalidDataException();
        byte[] plaintext = Encoding.UTF8.GetBytes(json.Serialize(new { account, password }));
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser); }
        finally { Array.Clear(plaintext, 0, plaintext.Length); }
        Directory.CreateDirectory(root);
        // Same temporary-file pattern as image writes, but here a later save overwrites the
        // earlier one.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temporary, encrypted);
            // File.Replace replaces an existing file; File.Move never overwrites.
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return null;
    }

    /// <summary>
    /// Returns an empty string when the key is missing or the value is not a string, so callers can
    /// match regexes without null checks.
    /// </summary>
    static string Value(Dictionary<string, object> request, string key) {
        object value;
        return request.TryGetValue(key, out value) ? value as string ?? "" : "";
    }

    const int WmDpiChanged = 0x02E0, WmNcCalcSize = 0x0083;
    /// <summary>
    /// The four-int rectangle passed with a DPI change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WindowRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Field order left, right, top, bottom, as DWM expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Margins { public int Left, Right, Top, Bottom; }

    /// <summary>
    /// Returns an HRESULT; only UseSystemCorners checks it, treating non-zero as failure.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref Margins margins);
    [DllImport("user32.dll")]
    static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// A missing export is caught in WindowDpi.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr window);

    /// <summary>
    /// Answers the two bundled URLs with the embedded HTML and a Content-Security-Policy allowing
    /// inline scripts and styles, connections and images only from listed hosts, data URLs for
    /// images and media, and no framing, base or form targets; other URLs get no response.
    /// </summary>
    sealed class HostedPageLoader
    {
        /// <summary>
        /// Set by Initialize before the handler is attached.
        /// </summary>
        public CoreWebView2Environment environment;

        public void HandleRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args) {
            if (!IsBundledPage(args.Request.Uri)) return;
            // A new resource stream is opened for each request and handed to the response.
            var html = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundled-chat.html");
            args.Response = environment.CreateWebResourceResponse(html, 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\n" +
                "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'self' https://chat-service.example https://203.0.113.10:8443 https://api.open-meteo.com https://geocoding-api.open-meteo.com; img-src 'self' data: https://chat-service.example https://203.0.113.10:8443; media-src data:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'");
        }
    }
}
