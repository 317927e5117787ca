/*
 * Checks a server for a newer desktop build and, if the user agrees, downloads it, verifies it and
 * swaps it in for the running exe. CheckInteractive drives everything. It fetches version.json and
 * compares versionName with the running assembly's version. It then downloads the exe to a temp
 * folder, checks it with Hash and VerifySignature, and writes a batch script that replaces the exe
 * after this process exits. The TLS and certificate settings it applies through
 * ServicePointManager are process-wide. Any exception is reported as a warning box, and the cursor
 * is reset in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// 应用内检查更新（不依赖 MSIX）
//
// 服务器上放一个版本文件（<源站>/app/desktop/version.json）：
// {
//   "versionName": "2.8.1",
//   "versionCode": 3,
//   "url": "<源站>/app/desktop/rongyou.exe",
//   "sha256": "十六进制哈希，用于校验下载文件（必填，参与签名）",
//   "size": 0,
//   "signature": "更新包签名（base64）",
//   "notes": "更新说明，可选"
// }
// 版本比较用的是 versionName（而不是 versionCode）。versionCode 仍随文件下发，参与签名校验。
//
// 下载后覆盖掉当前 exe，靠一个临时脚本在 .exe 退出后完成替换并重启。
internal static class DesktopUpdater
{
    // 客户端存的是更新包公钥。
    // 更新包没有合法签名一律拒绝安装——哪怕文件和哈希都对得上也拒绝。
    // 公钥不是机密，写进客户端是安全的；给公钥验签可以防止源站被攻破后直接推恶意包。
    private const string PublicModulus =
        "8LdRlAZXbmSIuZUxzFNKATOLVKkIuTUsmKGXyornnimCQWwSXxKgWLD2yoMRZacvR9E0UhTg0Q8MkmKNzIuGAqGP0Sp4H5f_5X027K7AwBl4VXbfvKDN46Yc8fBbh5Lb0RNRa993Ze0bUSAEOrkTseCXeFym-LCdBAICpZ_wmnm-2UKnq5CbEGLav-_UFG3yFtyMaOfZGRQpNggQJl1cKh_3pr1MUUPDiPU5i2exRKB-sKqCiZgKKMGzWdRJsp8sbooOpGf63DLB74Ygr7s8G3lA4w6q2nldgnkQCGJD5qhkPAR0RN806_7wYkjEINGAyZkJqGsSXOfqohilbXMqRQ";
    private const string PublicExponent = "AQAB";
    // 自建证书按 SHA-1 指纹钉住。
    private const string PinnedThumbprint = "b909cd94c4ed50ad1e2017296649ca0ea54d29c8";

    /// <summary>
    /// Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of canonical. Any
    /// exception, such as bad base64 or a failed key import, returns false, so malformed input
    /// counts as an invalid signature.
    /// </summary>
    private static bool VerifySignature(string canonical, string signature) {
        try {
            // B64url：先把 '-' '_' 换回 base64 自身的 '+' '/'，再补齐 '='。
            string normalized = PublicModulus.Replace('-', '+').Replace('_', '/');
            // The outer % 4 stops a full block of padding being added: a length of 10 gets (4-2)%4
            // = 2 '=', while a length of 12 gets (4-0)%4 = 0.
            normalized += new string('=', (4 - (normalized.Length % 4)) % 4);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(normalized),
                    Exponent = Convert.FromBase64String(PublicExponent)
                });
                return rsa.VerifyData(
                    Encoding.UTF8.GetBytes(canonical),
                    CryptoConfig.MapNameToOID("SHA256"),
                    Convert.FromBase64String(signature));
            }
        } catch (Exception) {
            return false;
        }
    }

    public static void CheckInteractive(Form owner, string origin) {
        try {
            // The assignment replaces any earlier protocol set, and the next line can only add to
            // it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // 可用的话启用 TLS 1.3；.NET 4.5 枚举里没有，直接用数值 12288，
            // 取不到就保留 TLS 1.2。
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)12288; } catch (Exception) { }
            // 证书校验通过，或是钉住的自建证书（按指纹比对）才接受。
            ServicePointManager.ServerCertificateValidationCallback = delegate(
                object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors errors) {
                    // Chain errors are tolerated only for the pinned certificate.
                    // GetCertHashString yields uppercase hex, which is why the comparison ignores
                    // case.
                    if (errors == System.Net.Security.SslPolicyErrors.None) {
                        return true;
                    }
                    return certificate != null &&
                        string.Equals(certificate.GetCertHashString(), PinnedThumbprint, StringComparison.OrdinalIgnoreCase);
                };
            Cursor.Current = Cursors.WaitCursor;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 1024 * 1024;
            string json;
            using (WebClient clientLoad = new WebClient()) {
                clientLoad.Encoding = Encoding.UTF8;
                // The changing Ticks value makes each request URL unique, so caches in between
                // don't return a stale version file.
                json = clientLoad.DownloadString(origin + "/app/desktop/version.json?t=" + DateTime.Now.Ticks);
            }
            Dictionary<string, object> info = serializer.Deserialize<Dictionary<string, object>>(json);

            if (info == null) throw new InvalidDataException("版本信息为空");

            // A missing key, or one whose value is null, falls back to "" or 0. A non-numeric size
            // or versionCode makes Convert throw, which is caught below.
            string versionName = Convert.ToString(info.ContainsKey("versionName") ? info["versionName"] : "");
            string downloadUrl = Convert.ToString(info.ContainsKey("url") ? info["url"] : "");
            string notes = Convert.ToString(info.ContainsKey("notes") ? info["notes"] : "");
            // Lowercasing here matters because this same string goes into the signed text, so the
            // signer must sign the lowercase hash.
            string expectedSha256 = Convert.ToString(info.ContainsKey("sha256") ? info["sha256"] : "").ToLowerInvariant();
            long expectedSize = Convert.ToInt64(info.ContainsKey("size") ? info["size"] : 0);
            string signature = Convert.ToString(info.ContainsKey("signature") ? info["signature"] : "");
            int versionCode = Convert.ToInt32(info.ContainsKey("versionCode") ? info["versionCode"] : 0);
            Version newVersion;
            if (!Version.TryParse(versionName, out newVersion)) throw new InvalidDataException("版本号格式不对");
            Version current = Assembly.GetExecutingAssembly().GetName().Version;

            // 用 versionName 比较，名字更新就等价于有新版本。
            if (newVersion <= current) {
                MessageBox.Show(owner, "已经是最新版本（" + current.ToString(3) + "）", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string message = (notes.Length > 0 ? "发现新版本 " + versionName + "\n\n" + notes : "发现新版本 " + versionName) + "\n\n当前版本 " + current.ToString(3) + "，是否现在下载并更新？";
            if (MessageBox.Show(owner, message, "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }
            // The URL is only required once the user has agreed to update.
            if (downloadUrl.Length == 0) {
                throw new InvalidDataException("缺少下载地址");
            }

            // 下载到 %TEMP%\rongyou-update\rongyou-new.exe
            string workDir = Path.Combine(Path.GetTempPath(), "rongyou-update");
            Directory.CreateDirectory(workDir);
            string downloaded = Path.Combine(workDir, "rongyou-new.exe");
            using (WebClient clientDownload = new WebClient()) {
                clientDownload.Headers.Add("User-Agent", "rongyou-desktop");
                // DownloadFile overwrites a file left by an earlier attempt.
                clientDownload.DownloadFile(downloadUrl, downloaded);
            }

            // 先校验哈希，再校验签名。
            if (expectedSha256.Length != 64) {
                throw new InvalidDataException("版本信息缺少有效的文件哈希，已拒绝安装");
            }
            // A SHA-256 hex string is 64 characters, and Hash returns it in lowercase.
            if (!expectedSha256.Equals(Hash(downloaded), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("下载文件校验失败，请稍后重试");
            }

            if (signature.Length == 0) {
                throw new InvalidDataException("更新包没有签名，已拒绝安装");
            }
            // For example, versionCode 3, name 2.8.1, hash h and size 0 give "3|2.8.1|h|0". The
            // server must sign exactly this text.
            string canonical = versionCode.ToString() + "|" + versionName + "|" + expectedSha256 + "|" + expectedSize;
            if (!VerifySignature(canonical, signature)) {
                throw new InvalidDataException("更新包签名无效，已拒绝安装");
            }

            string currentExe = Assembly.GetExecutingAssembly().Location;
            string pendingFile = currentExe + ".new";
            // The file is staged beside the current exe so the script can swap them with a rename
            // in the same folder. Passing true replaces a stale .new.
            File.Copy(downloaded, pendingFile, true);

            // 批处理里 % 会被展开，写入脚本的路径要转义
            string scriptExe = currentExe.Replace("%", "%%");
            // Doubling % keeps cmd from expanding a literal % in a path as a variable.
            string scriptPending = pendingFile.Replace("%", "%%");

            // 临时脚本等当前进程退出后替换 exe 并重启
            string applyScript = Path.Combine(workDir, "apply-update.cmd");
            // The script waits two seconds, renames the exe to .old and moves .new into place. If
            // that move fails it restores .old; otherwise it starts the new exe. It then deletes
            // itself via %~f0. Encoding.Default writes the ANSI code page that cmd reads paths in.
            File.WriteAllText(applyScript,
                "@echo off\r\n" +
                "timeout /t 2 /nobreak >nul\r\n" +
                "move /y \"" + scriptExe + "\" \"" + scriptExe + ".old\" >nul\r\n" +
                "move /y \"" + scriptPending + "\" \"" + scriptExe + "\" >nul\r\n" +
                "if errorlevel 1 (\r\n" +
                "  move /y \"" + scriptExe + ".old\" \"" + scriptExe + "\" >nul\r\n" +
                ") else (\r\n" +
                "  start \"\" \"" + scriptExe + "\"\r\n" +
                ")\r\n" +
                "del \"%~f0\" >nul",
                Encoding.Default);

            // UseShellExecute lets the .cmd file be run through the shell rather than as a binary.
            Process.Start(new ProcessStartInfo {
                FileName = applyScript,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
            // Exiting releases the exe file so the script's move can succeed after its timeout.
            Application.Exit();
        } catch (Exception ex) {
            // GetBaseException shows the innermost cause, such as the socket error beneath a
            // WebException.
            MessageBox.Show(owner, "检查更新失败：" + ex.GetBaseException().Message, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Formats each byte as two lowercase hex digits, so 0xAB becomes "ab" and the result is 64
    /// characters long.
    /// </summary>
    private static string Hash(string file) {
        using (SHA256 sha = SHA256.Create()) {
            using (FileStream stream = File.OpenRead(file)) {
                byte[] bytes = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder();
                foreach (byte b in bytes) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }

}
