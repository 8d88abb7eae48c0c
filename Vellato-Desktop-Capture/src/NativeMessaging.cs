/*
 * Runs as the browser's native-messaging host: checks the caller's origin, reads one
 * length-prefixed UTF-8 JSON request from standard input, relays it over a named pipe to the
 * running app and writes the one-line reply back as a frame. Errors become framed JSON errors with
 * exit code 1; empty input ends quietly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class NativeMessaging {
    internal const string Name = "com.valdeza.capture";
    internal const string AllowedOrigin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
    /// <summary>
    /// The 32 KB and depth-8 limits apply to parsing requests and to writing error replies.
    /// </summary>
    internal static JavaScriptSerializer Json() {
        return new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 8 };
    }
    internal static Dictionary<string, object> Parse(string value) {
        var request = Json().DeserializeObject(value) as Dictionary<string, object>;
        if (request == null) throw new InvalidDataException("请求格式无效。");
        return request;
    }
    internal static string ReadFrame(Stream input) {
        var reader = new BinaryReader(input, Encoding.UTF8, true);
        // The 4-byte length is little-endian; only 1 to 32768 bytes are accepted.
        int size = reader.ReadInt32();
        if (size <= 0 || size > 32 * 1024) throw new InvalidDataException("请求过大。");
        byte[] data = reader.ReadBytes(size);
        if (data.Length != size) throw new EndOfStreamException();
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        return new UTF8Encoding(false, true).GetString(data);
    }
    internal static void WriteFrame(Stream output, string value) {
        byte[] data = Encoding.UTF8.GetBytes(value);
        var writer = new BinaryWriter(output, Encoding.UTF8, true);
        writer.Write(data.Length); writer.Write(data); writer.Flush();
    }
    internal static void Run(string origin) {
        // A caller whose origin differs in any character gets no output and exit code 1.
        if (!string.Equals(origin, AllowedOrigin, StringComparison.Ordinal)) { Environment.ExitCode = 1; return; }
        try {
            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            string json = ReadFrame(input);
            // Parsing only checks that the request is a JSON object; the original text is what
            // gets relayed.
            Parse(json);
            WriteFrame(output, Relay(json));
        } catch (EndOfStreamException) { }
        catch (TimeoutException) {
            try { WriteFrame(Console.OpenStandardOutput(), Json().Serialize(new { ok = false, code = "CAPTURE_NOT_RUNNING", error = "青尖截图未运行。请从桌面或开始菜单打开，再点击重新连接。" })); } catch { }
            Environment.ExitCode = 1; 
        } catch (Exception) {
            try { WriteFrame(Console.OpenStandardOutput(), Json().Serialize(new { ok = false, error = "无法连接青尖截图，请安装新版桌面应用并重试。" })); } catch { }
            Environment.ExitCode = 1;
        }
    }
    private static string Relay(string request) {
        using (var client = new NamedPipeClientStream(".", PasteApp.InstanceName, PipeDirection.InOut)) {
            // The reply must be a single line within 8 seconds; a closed pipe (null) or a line
            // over 32768 characters is rejected.
            client.Connect(400);
            using (var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true))
            using (var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true)) {
                writer.WriteLine("native:" + request); writer.Flush();
                var read = reader.ReadLineAsync();
                if (!read.Wait(8000)) throw new TimeoutException();
                string value = read.Result;
                if (value == null || value.Length > 32 * 1024) throw new InvalidDataException();
                return value;
            }
        }
    }
}
