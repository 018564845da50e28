/*
 * Stand-in for the ShowLef.exe tray application, which this project doesn't hold. Started with
 * --tray, it serves the per-user pipe that Host relays to, one connection at a time: it reads one
 * line and answers one line of JSON that carries that line back as "echo".
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal static class ShowLef {
    // Writes nothing to stdout or stderr: started by Host, it shares Host's stdout, which carries
    // Host's framed reply.
    private static int Main(string[] args) {
        if (Array.IndexOf(args, "--tray") < 0) return 1;
        string pipe = "showlef-" + Environment.UserName.ToLowerInvariant();
        UTF8Encoding utf8 = new UTF8Encoding(false);
        JsonSerializerOptions options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        while (true) {
            using (NamedPipeServerStream p = new NamedPipeServerStream(pipe, PipeDirection.InOut)) {
                p.WaitForConnection();
                try {
                    string line = new StreamReader(p, utf8).ReadLine();
                    if (line == null) continue;
                    string reply = "{\"ok\":true,\"echo\":" + JsonSerializer.Serialize(line, options) + "}\n";
                    byte[] b = utf8.GetBytes(reply);
                    p.Write(b, 0, b.Length);
                    p.Flush();
                } catch (IOException) {
                    // A client that leaves early doesn't stop the tray.
                }
            }
        }
    }
}
