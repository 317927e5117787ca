/*
 * Checks the rules behind the jobs, one path per case. Some tests go through RunningProgram and
 * send numbered requestIds whose answers must be ok false. Others call a TestWindow's private
 * members by name. A final theory drives UpdateServer to confirm that each unverified or not-newer
 * version is refused with its own message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// The rules that the jobs rest on, each path once.
public class RuleTests
{
    [Fact]
    public void CacheRejectsBadAccountsMessageIdsAndImages() {
        using (var program = new RunningProgram()) {
            // Each request breaks one rule: a four-digit account, a path-like account, a message
            // id in braces, a non-image data URL, base64 with a space, a 14,000,000-character
            // image, and an unknown operation.
            string[] requests = {
                "\"operation\":\"init\",\"account\":\"1234\"",
                "\"operation\":\"init\",\"account\":\"../12345\"",
                "\"operation\":\"read\",\"account\":\"12345\",\"messageId\":\"{" + JobTests.MessageId + "}\"",
                "\"operation\":\"write\",\"account\":\"12345\",\"messageId\":\"" + JobTests.MessageId + "\",\"image\":\"data:text/html;base64,AAAA\"",
                "\"operation\":\"write\",\"account\":\"12345\",\"messageId\":\"" + JobTests.MessageId + "\",\"image\":\"data:image/png;base64,AA AA\"",
                "\"operation\":\"write\",\"account\":\"12345\",\"messageId\":\"" + JobTests.MessageId + "\",\"image\":\"data:image/png;base64," + new string('A', 14000000) + "\"",
                "\"operation\":\"rename\",\"account\":\"12345\",\"messageId\":\"" + JobTests.MessageId + "\"",
            };
            for (int index = 0; index < requests.Length; index++) {
                // The requestIds run 1 to 7 in order, and each answer must be exactly ok false,
                // with no result.
                program.Send("{" + requests[index] + ",\"requestId\":\"" + (index + 1) + "\"}");
                Assert.Equal("{\"requestId\":\"" + (index + 1) + "\",\"ok\":false}", program.Answer((index + 1).ToString()));
            }
            // GetFiles throws on a missing folder, so the account folder must exist, yet no
            // request may have left a file in it.
            Assert.Empty(Directory.GetFiles(Path.Combine(program.Cache, "12345")));
        }
    }

    [Fact]
    public void LoginRejectsBadInputAndUnreadableData() {
        using (var program = new RunningProgram()) {
            // An account containing a letter and a five-letter password are both refused.
            program.Send("{\"operation\":\"loginSave\",\"account\":\"1234a\",\"password\":\"secret-password\",\"requestId\":\"1\"}");
            Assert.Contains("\"ok\":false", program.Answer("1"));
            program.Send("{\"operation\":\"loginSave\",\"account\":\"12345\",\"password\":\"short\",\"requestId\":\"2\"}");
            Assert.Contains("\"ok\":false", program.Answer("2"));
            Directory.CreateDirectory(program.Cache);
            // A login.dat that was never protected must make loginRead fail rather than return its
            // text.
            File.WriteAllText(Path.Combine(program.Cache, "login.dat"), "not protected data");
            program.Send("{\"operation\":\"loginRead\",\"requestId\":\"3\"}");
            Assert.Contains("\"ok\":false", program.Answer("3"));
        }
    }

    [Fact]
    public void OnlyRequestIdsOfDigitsAreAnswered() {
        using (var program = new RunningProgram()) {
            // A requestId with a letter, one of 13 digits, a JSON number and a non-digit string
            // must all go unanswered, even for screenshot.
            program.Send("{\"operation\":\"loginRead\",\"requestId\":\"1a\"}");
            program.Send("{\"operation\":\"loginRead\",\"requestId\":\"1234567890123\"}");
            program.Send("{\"operation\":\"loginRead\",\"requestId\":7}");
            program.Send("{\"operation\":\"screenshot\",\"requestId\":\"x\"}");
            Assert.DoesNotContain(program.LinesBefore("1"), line => line.Contains("requestId"));
        }
    }

    [Fact]
    public void DragNeedsTheButtonAndTopResizeARestoredChatWindow() {
        using (var program = new RunningProgram()) {
            Rectangle login = JobTests.Bounds(program.WaitFor(line => line.StartsWith("window ") && line.Contains(" 568x424 ")));
            RunningProgram.Xdotool("mousemove " + (login.Left + 200) + " " + (login.Top + 200) + " mousedown 1");
            // In login mode the top resize is ignored, so the first SendMessage line must come
            // from the drag.
            program.Send("{\"operation\":\"windowResizeTop\"}");
            program.Send("{\"operation\":\"windowDrag\"}");
            Assert.StartsWith("SendMessage 0xA1 2 ", program.WaitFor(line => line.StartsWith("SendMessage "), error: true));
            RunningProgram.Xdotool("mouseup 1");
            program.Send("{\"operation\":\"windowDrag\"}");
            program.LinesBefore("1");
            // Once the button is released, a drag request must produce no SendMessage within 500
            // ms.
            Assert.Throws<TimeoutException>(() => program.WaitFor(line => line.StartsWith("SendMessage "), error: true, milliseconds: 500));
        }
    }

    [Fact]
    public void ScreenshotIsCancelledByEscapeOrASmallDrag() {
        using (var program = new RunningProgram()) {
            program.Send("{\"operation\":\"screenshot\",\"requestId\":\"1\"}");
            System.Threading.Thread.Sleep(1500);
            RunningProgram.Xdotool("key Escape");
            // Escape cancels, and the answer is ok false with an empty result.
            Assert.Equal("{\"requestId\":\"1\",\"ok\":false,\"result\":\"\"}", program.Answer("1"));
            program.Send("{\"operation\":\"screenshot\",\"requestId\":\"2\"}");
            System.Threading.Thread.Sleep(1500);
            // This drag ends 7 by 40 pixels from its start, and like Escape it must cancel with ok
            // false.
            RunningProgram.Xdotool("mousemove 100 100 mousedown 1 mousemove 104 120 mousemove 107 140 mouseup 1");
            Assert.Equal("{\"requestId\":\"2\",\"ok\":false,\"result\":\"\"}", program.Answer("2"));
        }
    }

    /// <summary>
    /// A missing or zero DPI keeps the saved size as it is. A size saved at 192 DPI is rescaled:
    /// 1200x800 times 96/192 gives 600x400, at the 96 DPI the other rows imply. A zero width falls
    /// back to the 1100x780 default.
    /// </summary>
    [Theory]
    [InlineData("1000,700", 1000, 700)]
    [InlineData("1000,700,0", 1000, 700)]
    [InlineData("1200,800,192", 600, 400)]
    [InlineData("0,700,96", 1100, 780)]
    public void ChatSizeFileIsReadAndRescaled(string saved, int width, int height) {
        using (var window = new TestWindow()) {
            File.WriteAllText(window.SizeFile, saved);
            window.Call("SetWindowMode", true);
            Assert.Equal(new Size(width, height), window.Form.Size);
        }
    }

    [Fact]
    public void LoginLayoutNarrowsAndWindowsStayOnScreen() {
        using (var window = new TestWindow()) {
            // In a 500-pixel-wide area the login layout narrows to 500 and grows to 488 tall. In a
            // 300-pixel-high area it keeps its 568 width and is cut to 300 tall.
            Assert.Equal(new Size(500, 488), window.Call("LoginSize", new Rectangle(0, 0, 500, 1000), 96));
            Assert.Equal(new Size(568, 300), window.Call("LoginSize", new Rectangle(0, 0, 1920, 300), 96));
            var area = new Rectangle(0, 0, 1920, 1080);
            // FitBounds moves the right edge from 2100 back to 1920, giving left 1620, and moves
            // top -50 to 0. A window larger than the area becomes the area itself.
            Assert.Equal(new Rectangle(1620, 0, 300, 200), window.Call("FitBounds", new Rectangle(1800, -50, 300, 200), area));
            Assert.Equal(area, window.Call("FitBounds", new Rectangle(100, 100, 2500, 1200), area));
        }
    }

    [Fact]
    public void LoginScaleIsIgnoredOutOfRangeAndInChatMode() {
        using (var window = new TestWindow()) {
            Rectangle login = window.Form.Bounds;
            // Scales 16.5 and 0.2 must both leave the login bounds unchanged.
            window.Call("UpdateLoginScale", 16.5);
            window.Call("UpdateLoginScale", 0.2);
            Assert.Equal(login, window.Form.Bounds);
            window.Call("SetWindowMode", true);
            Rectangle chat = window.Form.Bounds;
            // In chat mode even the in-range scale 1.5 leaves the bounds alone.
            window.Call("UpdateLoginScale", 1.5);
            Assert.Equal(chat, window.Form.Bounds);
        }
    }

    [Fact]
    public void MessagesFromAnotherDocumentAreIgnored() {
        using (var window = new TestWindow()) {
            // Order matters: the foreign source comes first, so chatMode must stay false, and only
            // the bundled page's source turns it on.
            foreach (string source in new[] { "https://elsewhere.example/", "https://chat-service.example/?window=1" }) {
                var message = new CoreWebView2WebMessageReceivedEventArgs();
                // Source and WebMessageAsJson have internal setters, so the test sets them by
                // reflection.
                typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("Source").SetValue(message, source);
                typeof(CoreWebView2WebMessageReceivedEventArgs).GetProperty("WebMessageAsJson").SetValue(message, "{\"operation\":\"windowChat\"}");
                window.Call("HandleWebMessage", null, message);
                Assert.Equal(source.StartsWith("https://chat-service.example/"), window.Field("chatMode"));
            }
        }
    }

    /// <summary>
    /// Rows: the same version is reported as current. An empty hash is refused as missing. A
    /// well-formed hash that isn't the package's fails the download check. The true hash with an
    /// empty signature is refused as unsigned.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", null, null, "已经是最新版本（1.0.0）")]
    [InlineData("9.0.0", "", "AAAA", "检查更新失败：版本信息缺少有效的文件哈希，已拒绝安装")]
    [InlineData("9.0.0", "0000000000000000000000000000000000000000000000000000000000000000", "AAAA", "检查更新失败：下载文件校验失败，请稍后重试")]
    [InlineData("9.0.0", "package", "", "检查更新失败：更新包没有签名，已拒绝安装")]
    public void UpdateCheckRefusesWhatIsNotNewerOrNotVerified(string versionName, string sha256, string signature, string last) {
        // The row value "package" is replaced by the SHA-256 of the package text before the check.
        if (sha256 == "package") sha256 = UpdateServer.Sha256("package");
        // Only the last box is compared, the one that reports the outcome.
        Assert.Equal(last, UpdateServer.Check(versionName, "package", sha256, signature).Last());
    }
}
