/*
 * Drives the program end to end. Most tests start it as RunningProgram, send lines that the
 * WebView2 stub plays as page actions, and wait for what the stub writes back, such as window
 * bounds, documents, scripts, permission results and answers keyed by requestId. Bounds, Centred
 * and Centre turn window lines into rectangles and compare them against the primary screen's
 * working area. Mouse and keyboard input goes through Xdotool, and two tests use TestWindow or
 * UpdateServer for what the console can't reach.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

// One test for each job in JOBS.md, through the program as a user starts it.
public class JobTests
{
    /// <summary>
    /// Expected positions are computed against this working area.
    /// </summary>
    internal static readonly Rectangle Area = Screen.PrimaryScreen.WorkingArea;
    internal const string MessageId = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// Parses a line such as "window 676,308 568x424 Normal". Splitting on space, comma and 'x'
    /// gives window, 676, 308, 568, 424, Normal, and parts 1 to 4 form the rectangle. A state such
    /// as Maximized splits again on its x, which doesn't matter because only parts 1 to 4 are read.
    /// </summary>
    internal static Rectangle Bounds(string windowLine) {
        string[] parts = windowLine.Split(' ', ',', 'x');
        return new Rectangle(int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]), int.Parse(parts[4]));
    }

    /// <summary>
    /// Integer division rounds down: in a 1920x1040 working area at 0,0, Centred(568, 424) lies at
    /// (676, 308).
    /// </summary>
    static Rectangle Centred(int width, int height) =>
        new Rectangle(Area.Left + (Area.Width - width) / 2, Area.Top + (Area.Height - height) / 2, width, height);

    /// <summary>
    /// Example: bounds 676,308 568x424 have their centre at 960,520.
    /// </summary>
    static Point Centre(Rectangle bounds) => new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

    [Fact]
    public void StartOpensTheCentredLoginWindowOnTheBundledPage() {
        using (var program = new RunningProgram()) {
            string version = typeof(DesktopUpdater).Assembly.GetName().Version.ToString();
            long length;
            using (var page = typeof(DesktopUpdater).Assembly.GetManifestResourceStream("bundled-chat.html")) length = page.Length;
            // The login window must be reported at 568x424 centred in the working area, and
            // WaitFor returns the matching line.
            program.WaitFor(line => line.StartsWith("window ") && Bounds(line) == Centred(568, 424));
            // The stub prints the status, the body length and the headers joined by " | ". The
            // length must equal the embedded bundled-chat.html resource, so the page comes from
            // the assembly, served with a Content-Security-Policy header.
            Assert.Contains("document https://chat-service.example/?window=1 200 " + length + " Content-Type: text/html; charset=utf-8 | Content-Security-Policy: default-src 'none';",
                program.WaitFor(line => line.StartsWith("document ")));
            // The stub echoes each document-created script, and one must set window.__appVersion
            // to the assembly version.
            Assert.Contains("window.__appVersion = '" + version + "';", program.WaitFor(line => line.StartsWith("script ")));
        }
    }

    [Fact]
    public void LoginScaleResizesTheShellAroundItsCentre() {
        using (var program = new RunningProgram()) {
            Rectangle login = Bounds(program.WaitFor(line => line.StartsWith("window ") && line.Contains(" 568x424 ")));
            program.Send("{\"operation\":\"windowLoginScale\",\"scale\":1.5}");
            // 568x424 times 1.5 gives 852x636, and both rectangles must share a centre, so the
            // window grows evenly on every side.
            Rectangle scaled = Bounds(program.WaitFor(line => line.Contains(" 852x636 ")));
            Assert.Equal(Centre(login), Centre(scaled));
        }
    }

    [Fact]
    public void ChatModeTakesItsSizeAndLeavingOrClosingSavesIt() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"windowChat\"}");
            // Entering chat mode posts a windowState message saying the window isn't maximized,
            // and then the window must be centred at 1100x780.
            program.WaitFor(line => line == "{\"type\":\"windowState\",\"maximized\":false}");
            program.WaitFor(line => line.StartsWith("window ") && Bounds(line) == Centred(1100, 780));
            program.Settle();
            program.Send("{\"operation\":\"windowLogin\"}");
            program.WaitFor(line => line.Contains(" 568x424 "));
            // Going back to login must have written the chat size as width, height and DPI.
            Assert.Equal("1100,780,96", File.ReadAllText(program.SizeFile));
            // Rewriting the file while in login mode shows that the next windowChat reads it
            // again.
            File.WriteAllText(program.SizeFile, "1000,700,96");
            program.Send("{\"operation\":\"windowChat\"}");
            program.WaitFor(line => line.Contains(" 1000x700 Normal"));
            program.Settle();
            // With the file deleted, any size file found after windowClose can only have been
            // written on closing.
            File.Delete(program.SizeFile);
            program.Send("{\"operation\":\"windowClose\"}");
            Assert.True(program.Exited());
            Assert.Equal("1000,700,96", File.ReadAllText(program.SizeFile));
        }
    }

    [Fact]
    public void WindowControlsDragMaximizeMinimizeAndClose() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"windowChat\"}");
            Point centre = Centre(Bounds(program.WaitFor(line => line.Contains(" 1100x780 Normal"))));
            // The left button is held down at the window's centre, as during a press on the page.
            RunningProgram.Xdotool("mousemove " + centre.X + " " + centre.Y + " mousedown 1");
            program.Send("{\"operation\":\"windowDrag\"}");
            // 0xA1 is WM_NCLBUTTONDOWN. Hit-test 2 (HTCAPTION) starts a move from the pressed
            // point, and 12 (HTTOP) starts a resize from the top edge. These lines are expected on
            // the error output.
            program.WaitFor(line => line == "SendMessage 0xA1 2 " + centre.X + " " + centre.Y, error: true);
            program.Send("{\"operation\":\"windowResizeTop\"}");
            program.WaitFor(line => line == "SendMessage 0xA1 12 " + centre.X + " " + centre.Y, error: true);
            RunningProgram.Xdotool("mouseup 1");
            program.Send("{\"operation\":\"windowToggleMaximize\"}");
            program.WaitFor(line => line.EndsWith(" Maximized"));
            // Maximizing must have produced exactly one windowState message among the lines
            // collected here.
            Assert.Single(program.LinesBefore("1"), line => line.StartsWith("{\"type\":\"windowState\""));
            program.Send("{\"operation\":\"windowToggleMaximize\"}");
            program.WaitFor(line => line == "{\"type\":\"windowState\",\"maximized\":false}");
            program.Send("{\"operation\":\"windowMinimize\"}");
            program.WaitFor(line => line.EndsWith(" Minimized"));
            program.Send("{\"operation\":\"windowClose\"}");
            Assert.True(program.Exited());
        }
    }

    [Fact]
    public void DpiChangeRecomputesSizesForTheNewDpi() {
        using (var window = new TestWindow()) {
            // At 144 DPI, 1.5 times 96, the login size 568x424 becomes 852x636. The proposed
            // rectangle starts 100 pixels left of the right edge, so the window is pulled left to
            // Area.Right - 852 to stay on screen.
            window.DpiChanged(144, new Rectangle(Area.Right - 100, Area.Top, 568, 424));
            Assert.Equal(new Rectangle(Area.Right - 852, Area.Top, 852, 636), window.Form.Bounds);
            // A window region must be set after the change.
            Assert.NotNull(window.Form.Region);
            window.Call("SetWindowMode", true);
            window.DpiChanged(144, new Rectangle(Area.Left, Area.Top, 1100, 780));
            // In chat mode the minimum size at 144 DPI must be 780x600.
            Assert.Equal(new Size(780, 600), window.Form.MinimumSize);
        }
    }

    [Fact]
    public void ImageCacheKeepsTheFirstWriteReadsAndClears() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"init\",\"account\":\"12345\",\"requestId\":\"1\"}");
            Assert.Contains("\"ok\":true", program.Answer("1"));
            // A successful init must create the account's folder in the cache.
            Assert.True(Directory.Exists(Path.Combine(program.Cache, "12345")));
            program.Send("{\"operation\":\"write\",\"account\":\"12345\",\"messageId\":\"" + MessageId + "\",\"image\":\"data:image/png;base64,Zmlyc3Q=\",\"requestId\":\"2\"}");
            program.Answer("2");
            // A second write under the same id, with other image data, still answers ok.
            program.Send("{\"operation\":\"write\",\"account\":\"12345\",\"messageId\":\"" + MessageId + "\",\"image\":\"data:image/png;base64,c2Vjb25k\",\"requestId\":\"3\"}");
            Assert.Contains("\"ok\":true", program.Answer("3"));
            // Reading with the id in upper case must return the first image, so ids match
            // regardless of case and the first write is kept.
            program.Send("{\"operation\":\"read\",\"account\":\"12345\",\"messageId\":\"" + MessageId.ToUpperInvariant() + "\",\"requestId\":\"4\"}");
            Assert.Equal("{\"requestId\":\"4\",\"ok\":true,\"result\":\"data:image/png;base64,Zmlyc3Q=\"}", program.Answer("4"));
            program.Send("{\"operation\":\"clearCache\",\"account\":\"12345\",\"requestId\":\"5\"}");
            program.Answer("5");
            // GetFileSystemEntries throws on a missing folder, so clearCache must empty the
            // account folder yet leave it in place.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(program.Cache, "12345")));
        }
    }

    [Fact]
    public void SavedLoginIsProtectedReadAndCleared() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"loginSave\",\"account\":\"12345\",\"password\":\"secret-password\",\"requestId\":\"1\"}");
            Assert.Contains("\"ok\":true", program.Answer("1"));
            string file = Path.Combine(program.Cache, "login.dat");
            // The saved file must not hold the password as plain text.
            Assert.DoesNotContain("secret-password", File.ReadAllText(file));
            program.Send("{\"operation\":\"loginRead\",\"requestId\":\"2\"}");
            // The result is itself a JSON string holding account and password, so its quotes
            // arrive escaped inside the answer.
            Assert.Equal("{\"requestId\":\"2\",\"ok\":true,\"result\":\"{\\\"account\\\":\\\"12345\\\",\\\"password\\\":\\\"secret-password\\\"}\"}", program.Answer("2"));
            program.Send("{\"operation\":\"loginClear\",\"requestId\":\"3\"}");
            program.Answer("3");
            Assert.False(File.Exists(file));
        }
    }

    [Fact]
    public void ScreenshotReturnsTheDraggedRectangleAsPng() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"screenshot\",\"requestId\":\"1\"}");
            System.Threading.Thread.Sleep(1500);
            // Dragging from 100,100 to 200,180 selects 100x80 pixels.
            RunningProgram.Xdotool("mousemove 100 100 mousedown 1 mousemove 150 140 mousemove 200 180 mouseup 1");
            string answer = program.Answer("1");
            // The base64 text is cut out after the data-URL prefix, and the answer's closing quote
            // and brace are trimmed off.
            string data = answer.Split(new[] { "data:image/png;base64," }, StringSplitOptions.None)[1].TrimEnd('"', '}');
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(data)))) Assert.Equal(new Size(100, 80), image.Size);
        }
    }

    [Fact]
    public void UpdateCheckIsAcknowledgedAndRefusesAnUnsignedNewerPackage() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"checkUpdate\",\"requestId\":\"9\"}");
            // From the page, checkUpdate is answered with just ok true.
            Assert.Equal("{\"requestId\":\"9\",\"ok\":true}", program.Answer("9"));
        }
        // The in-process check is offered 9.0.0 with the package's true hash but a signature the
        // test expects to fail. The first box offers the new version, and the second reports an
        // invalid signature and a refused install.
        var boxes = UpdateServer.Check("9.0.0", "package", sha256: UpdateServer.Sha256("package"), signature: "AAAA");
        Assert.StartsWith("发现新版本 9.0.0", boxes[0]);
        Assert.Equal("检查更新失败：更新包签名无效，已拒绝安装", boxes[1]);
        // No downloaded file may be left beside the assembly.
        Assert.False(File.Exists(typeof(DesktopUpdater).Assembly.Location + ".new"));
    }

    [Fact]
    public void MicrophoneIsDeniedOutsideChatAndAskedInIt() {
        using (var program = new RunningProgram()) {
            // Outside chat mode the request is denied without a prompt, and no " saved" follows,
            // so the denial isn't stored.
            program.Send("microphone");
            program.WaitFor(line => line == "permission Microphone Deny");
            program.Send("{\"operation\":\"windowChat\"}");
            program.WaitFor(line => line.Contains(" 1100x780 Normal"));
            program.Send("microphone");
            System.Threading.Thread.Sleep(1500);
            // In chat mode a prompt appears, and Return picks its default button, which denies.
            RunningProgram.Xdotool("key Return");
            program.WaitFor(line => line == "permission Microphone Deny");
            program.Send("microphone");
            System.Threading.Thread.Sleep(1500);
            // Tab then space chooses the other button, which allows and saves the choice in the
            // profile.
            RunningProgram.Xdotool("key Tab space");
            program.WaitFor(line => line == "permission Microphone Allow saved");
        }
    }

    [Fact]
    public void PageGuardCancelsNavigationSuppressesWindowsAndChecksCertificates() {
        using (var program = new RunningProgram()) {
            // Navigating to another host must be cancelled. Opening a window there must be marked
            // handled, which in WebView2 means no new window is created.
            program.Send("navigate https://elsewhere.example/");
            program.WaitFor(line => line == "navigation cancelled https://elsewhere.example/");
            program.Send("open https://elsewhere.example/");
            program.WaitFor(line => line == "new window https://elsewhere.example/ handled");
            string certificate = Path.Combine(program.Folder, "other.pem");
            // A freshly made self-signed certificate for CN=other must leave the action at Default
            // rather than AlwaysAllow, so the error isn't bypassed.
            using (var openssl = System.Diagnostics.Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=other -keyout " + certificate + ".key -out " + certificate)) openssl.WaitForExit();
            program.Send("certificate " + certificate);
            program.WaitFor(line => line == "certificate Default");
        }
    }
}
