// Stand-in for the Discord desktop app's local IPC: it listens on the Unix socket discord-ipc-0
// (in $XDG_RUNTIME_DIR, else $TMPDIR, else /tmp), answers the handshake with READY, and writes each
// activity a client sets, or that it was cleared, as one line "[discord] ...".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DiscordApp
{
    public static class DiscordDesktop
    {
        public static string SocketPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Environment.GetEnvironmentVariable("TMPDIR");
                if (string.IsNullOrEmpty(dir)) dir = "/tmp";
                return Path.Combine(dir, "discord-ipc-0");
            }
        }

        /// <summary>Starts listening; each client is served on a thread of its own.</summary>
        public static Socket Start()
        {
            File.Delete(SocketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            listener.Listen(4);
            new Thread(() =>
            {
                try { while (true) { Socket c = listener.Accept(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (SocketException) { } catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "Discord" }.Start();
            Console.WriteLine("[discord] listening on " + SocketPath);
            return listener;
        }

        static void Serve(Socket client)
        {
            using var stream = new NetworkStream(client, true);
            try
            {
                while (Read(stream, out int op, out string json))
                {
                    using var doc = JsonDocument.Parse(json);
                    JsonElement root = doc.RootElement;
                    if (op == 0)
                    {
                        Console.WriteLine("[discord] handshake from application " + root.GetProperty("client_id").GetString());
                        // Any client_id gets READY for a fixed user, where Discord closes the
                        // connection when the application id is not valid.
                        Write(stream, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"user\":{\"id\":\"1\",\"username\":\"player\"}},\"nonce\":null}");
                    }
                    else if (op == 1 && root.GetProperty("cmd").GetString() == "SET_ACTIVITY")
                    {
                        JsonElement activity = root.GetProperty("args").GetProperty("activity");
                        Console.WriteLine(activity.ValueKind == JsonValueKind.Null ? "[discord] activity cleared" : "[discord] activity " + activity.GetRawText());
                        Write(stream, 1, "{\"cmd\":\"SET_ACTIVITY\",\"data\":" + activity.GetRawText() + ",\"evt\":null,\"nonce\":" + root.GetProperty("nonce").GetRawText() + "}");
                    }
                    else if (op == 2) break;
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is KeyNotFoundException) { Console.WriteLine("[discord] client dropped: " + e.Message); }
        }

        /// <summary>A frame: op and body length as little-endian 32-bit integers, then the UTF-8 JSON body.</summary>
        static bool Read(Stream s, out int op, out string json)
        {
            op = 0; json = null;
            byte[] head = new byte[8];
            if (!Fill(s, head)) return false;
            op = BitConverter.ToInt32(head, 0);
            byte[] body = new byte[BitConverter.ToInt32(head, 4)];
            if (!Fill(s, body)) return false;
            json = Encoding.UTF8.GetString(body);
            return true;
        }

        static bool Fill(Stream s, byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r) if ((r = s.Read(buf, n, buf.Length - n)) <= 0) return false;
            return true;
        }

        static void Write(Stream s, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json), frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            s.Write(frame);
        }

        public static void Main()
        {
            Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
