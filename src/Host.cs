/*
 * Relays one request from standard input to a per-user named pipe and writes the pipe's one-line
 * reply back to standard output, framed the same way. Main reads a frame and hands it to Relay,
 * which tries the pipe with a short connect. If that fails, StartTray launches the tray executable and
 * retries Send until a 15-second deadline. Any exception becomes a JSON error object built with
 * Quote, so every valid frame gets exactly one framed reply.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics;
using System.Threading;

internal static class Host {
    // Native messaging host. stdio is binary-framed (4-byte little-endian length,
    // then UTF-8 JSON); the named pipe is newline-delimited JSON.
    //
    // When the pipe doesn't answer it starts ShowLef.exe --tray and retries
    // until that instance has bound it.
    private static int Main(string[] args) {
        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();
        string reply;
        try {
            string msg = Read(stdin);
            // Read also returns null for a truncated frame or a length outside 1 to 64 MiB, so
            // these end without writing any reply.
            if (msg == null) return 0; // input closed
            reply = Relay(msg);
        } catch (Exception e) {
            reply = "{\"ok\":false,\"error\":" + Quote("host: " + e.Message) + "}";
        }
        // A null reply comes from Send when the pipe closes before sending a full line.
        Write(stdout, reply ?? "{\"ok\":false,\"error\":\"no reply\"}");
        return 0;
    }

    private static string PipeName {
        // Lowercasing keeps the name the same whatever case the user name is reported in, e.g.
        // "USER" gives "showlef-user".
        get { return "showlef-" + Environment.UserName.ToLowerInvariant(); }
    }

    private static string Relay(string msg) {
        try {
            // Only timeout and I/O failures start the tray app; any other exception goes up to
            // Main's error reply.
            return Send(msg, 400);
        } catch (TimeoutException) {
            return StartTray(msg);
        } catch (IOException) {
            return StartTray(msg);
        }
    }

    // Start the --tray instance and hold the request until its pipe can take it.
    private static string StartTray(string msg) {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShowLef.exe");
        if (!File.Exists(exe)) throw new Exception("ShowLef.exe not found next to the host");
        ProcessStartInfo psi = new ProcessStartInfo(exe, "--tray");
        psi.UseShellExecute = true;
        Process.Start(psi);
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (true) {
            // Each attempt waits up to 1 s to connect, then 250 ms between failures, so the last
            // attempt can end slightly after the deadline.
            try { return Send(msg, 1000); }
            catch (Exception) {
                if (DateTime.UtcNow > deadline) throw new Exception("ShowLef.exe did not answer");
                Thread.Sleep(250);
            }
        }
    }

    private static string Send(string json, int timeoutMs) {
        using (NamedPipeClientStream p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
            p.Connect(timeoutMs);
            // The pipe protocol is one message per line, so carriage returns are dropped and line
            // feeds become spaces.
            byte[] b = new UTF8Encoding(false).GetBytes(json.Replace("\r", "").Replace("\n", " ") + "\n");
            p.Write(b, 0, b.Length);
            p.Flush();
            StreamReader r = new StreamReader(p, new UTF8Encoding(false));
            return r.ReadLine();
        }
    }

    private static string Read(Stream s) {
        byte[] hdr = new byte[4];
        if (Fill(s, hdr) < 4) return null;
        int len = BitConverter.ToInt32(hdr, 0);
        // Rejecting values of zero or less also catches a header whose top bit is set.
        if (len <= 0 || len > 64 * 1024 * 1024) return null;
        byte[] body = new byte[len];
        if (Fill(s, body) < len) return null;
        return Encoding.UTF8.GetString(body);
    }

    private static int Fill(Stream s, byte[] b) {
        int got = 0, n;
        while (got < b.Length && (n = s.Read(b, got, b.Length - got)) > 0) got += n;
        return got;
    }

    private static void Write(Stream s, string json) {
        byte[] b = new UTF8Encoding(false).GetBytes(json);
        // The prefix counts UTF-8 bytes, not characters, so "é" counts as 2.
        s.Write(BitConverter.GetBytes(b.Length), 0, 4);
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    private static string Quote(string v) {
        StringBuilder sb = new StringBuilder("\"");
        foreach (char c in v) {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}
