/*
 * Helpers that work on the program from inside the test process. TestWindow builds a ChatWindow
 * through reflection and gives it a fresh temporary size file. It can call private members on that
 * window or feed it a synthetic DPI-change message, and disposing it closes the form and removes
 * the file. UpdateServer serves a version description and a package over loopback HTTP, then runs
 * DesktopUpdater's interactive check against that origin while a UI timer records and answers each
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// A ChatWindow made in the test process, for what the console can't reach: Windows messages that
// Mono never sends, and the window's own rules.
sealed class TestWindow : IDisposable
{
    /// <summary>
    /// Lets reflection reach private and public, instance and static members, so tests can drive
    /// ChatWindow's non-public methods and fields.
    /// </summary>
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// ChatWindow is looked up by name in the assembly that also holds DesktopUpdater.
    /// </summary>
    static readonly Type type = typeof(DesktopUpdater).Assembly.GetType("ChatWindow");
    /// <summary>
    /// Passing true lets CreateInstance use a non-public parameterless constructor.
    /// </summary>
    public readonly Form Form = (Form)Activator.CreateInstance(type, true);
    /// <summary>
    /// The GUID gives each TestWindow its own file, so no two windows share a saved size.
    /// </summary>
    public readonly string SizeFile = Path.Combine(Path.GetTempPath(), "rongyou-size-" + Guid.NewGuid().ToString("N") + ".txt");

    /// <summary>
    /// The field is replaced only after construction, so later calls such as SetWindowMode use the
    /// temporary file.
    /// </summary>
    public TestWindow() { type.GetField("sizeFile", Members).SetValue(Form, SizeFile); }

    public object Call(string name, params object[] arguments) => type.GetMethod(name, Members).Invoke(Form, arguments);

    public object Field(string name) => type.GetField(name, Members).GetValue(Form);

    /// <summary>
    /// Sends WM_DPICHANGED (0x02E0) straight to WndProc. The low and high words of wParam carry the
    /// X and Y DPI, and lParam points to the suggested RECT as left, top, right, bottom. For
    /// example, dpi 144 gives 144 | 144 &lt;&lt; 16 = 0x00900090.
    /// </summary>
    public void DpiChanged(int dpi, Rectangle proposed) {
        // The 16 bytes hold the RECT's four 32-bit ints, and the finally frees them even if
        // WndProc throws.
        IntPtr rectangle = Marshal.AllocHGlobal(16);
        try {
            int[] sides = { proposed.Left, proposed.Top, proposed.Right, proposed.Bottom };
            Marshal.Copy(sides, 0, rectangle, 4);
            Call("WndProc", Message.Create(Form.Handle, 0x02E0, new IntPtr(dpi | dpi << 16), rectangle));
        } finally { Marshal.FreeHGlobal(rectangle); }
    }

    public void Dispose() {
        Form.Dispose();
        // File.Delete doesn't throw for a missing file, so disposal also works for windows that
        // never saved a size.
        File.Delete(SizeFile);
    }
}

// An update origin on 127.0.0.1 that serves version.json and the package, and a user who answers
// Yes to every message box of the update check. Check returns the boxes' texts.
static class UpdateServer
{
    public static string Sha256(string text) {
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }

    public static List<string> Check(string versionName, string package, string sha256 = null, string signature = null) {
        // Binding port 0 makes the OS pick a free port, and stopping at once leaves that port for
        // the HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string origin = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The package URL points back at the same origin. The hash and signature keys are left out
        // when null, so tests can offer incomplete descriptions.
        var info = new Dictionary<string, object> { { "versionName", versionName }, { "versionCode", 3 }, { "url", origin + "/app/desktop/rongyou.exe" }, { "size", 0 } };
        if (sha256 != null) info["sha256"] = sha256;
        if (signature != null) info["signature"] = signature;
        string json = new JavaScriptSerializer().Serialize(info);
        var listener = new HttpListener();
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        new Thread(() => {
            try {
                while (true) {
                    var context = listener.GetContext();
                    // Only the version.json path gets the description; every other path, including
                    // the package URL, gets the package text.
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/app/desktop/version.json" ? json : package);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            } catch (Exception) { }
        }) { IsBackground = true }.Start();
        var boxes = new List<string>();
        var answered = new HashSet<Form>();
        // A Windows Forms timer ticks on the UI thread and keeps ticking inside a modal box's
        // message loop, so it can answer boxes that the blocking check shows.
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
            timer.Tick += (sender, args) => {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList()) {
                    // A box can still be listed on the next tick after its DialogResult is set,
                    // and the set keeps its text from being recorded twice.
                    if (!answered.Add(box)) continue;
                    boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Setting DialogResult closes the modal box with Yes as its result.
                    box.DialogResult = DialogResult.Yes;
                }
            };
            timer.Start();
            // CheckInteractive blocks until the check ends, and the listener is closed whether it
            // returns or throws.
            try { DesktopUpdater.CheckInteractive(null, origin); } finally { listener.Close(); }
        }
        return boxes;
    }
}
