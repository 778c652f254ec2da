/*
 * Keeps one activity JSON published to a local Discord client from a single background thread.
 * Start launches the worker, Set records the latest wanted value under a lock, and the worker
 * wakes every 500 ms. When no pipe is open it tries to connect at most once per 15 seconds;
 * otherwise it empties incoming data and writes a SET_ACTIVITY frame when the wanted value differs
 * from the last one sent. Stop clears the activity, waits for the worker to finish and then closes
 * the pipe.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace HoldfastDiscordStatus
{
    // Discord rich-presence over the local IPC pipe (\\.\pipe\discord-ipc-N, handshake + SET_ACTIVITY).
    internal static class Ipc
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool WriteFile(IntPtr h, byte[] buf, uint len, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadFile(IntPtr h, byte[] buf, uint len, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PeekNamedPipe(IntPtr h, IntPtr buf, uint size, IntPtr read, out uint avail, out uint left);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);

        private static Thread worker;
        private static volatile bool running;
        private static readonly object gate = new object();
        /// <summary>
        /// sent starts as "\0" so that even a wanted null counts as a change. Once a null has been
        /// sent, sent becomes null, and that ends the loop after Stop has cleared running.
        /// </summary>
        private static string wanted, sent = "\0";
        private static bool wantedSet;
        /// <summary>
        /// A handle of -1 means there is no connection.
        /// </summary>
        private static IntPtr pipe = new IntPtr(-1);
        private static string clientId;
        private static long nextConnect, lastSend;

        public static void Start(string id)
        {
            // A null, blank or whitespace id starts nothing, and so does a second call once a
            // worker exists.
            clientId = (id ?? "").Trim();
            if (clientId.Length == 0 || worker != null) return;
            running = true;
            worker = new Thread(Loop) { IsBackground = true, Name = "DiscordStatus" };
            worker.Start();
        }

        public static void Stop()
        {
            try { Set(null); } catch { }
            running = false;
            // The worker sends the cleared activity before it leaves its loop, and the pipe is
            // closed only once the worker is gone, so no other thread is using it.
            if (worker != null) worker.Join();
            Close();
        }

        public static void Set(string activityJson)
        {
            lock (gate) { wanted = activityJson; wantedSet = true; }
        }

        private static void Loop()
        {
            // After Stop, the loop goes on only until the cleared activity is sent or the pipe is
            // gone.
            while (running || (pipe != new IntPtr(-1) && sent != null))
            {
                try
                {
                    // Milliseconds of a 64-bit monotonic clock, which doesn't wrap as the int tick
                    // count does after 24.9 days of uptime.
                    long now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
                    // Failed attempts are spaced 15000 ms apart. For example, a failure at
                    // now=1000 means the next try comes at 16000.
                    if (pipe == new IntPtr(-1)) { if (now >= nextConnect) { nextConnect = now + 15000; Connect(); } }
                    else
                    {
                        Drain();
                        // Both fields are copied under one lock, so the value and its flag always
                        // come from the same Set call.
                        string a; bool ws; lock (gate) { a = wanted; ws = wantedSet; }
                        // Send only a changed activity, and at most once per 4.5 seconds while
                        // running.
                        if (ws && a != sent && (!running || now - lastSend >= 4500))
                        {
                            string nonce = Guid.NewGuid().ToString("N");
                            // A null activity is written as JSON null, which is how Stop's
                            // Set(null) clears the status.
                            string cmd = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id +
                                         ",\"activity\":" + (a ?? "null") + "},\"nonce\":\"" + nonce + "\"}";
                            // sent changes only after the whole frame is written. A failed write
                            // closes the pipe, and the activity goes out again after reconnecting.
                            if (Write(1, cmd)) { sent = a; lastSend = now; }
                        }
                    }
                }
                catch { Close(); }
                Thread.Sleep(500);
            }
        }

        private static void Connect()
        {
            // Tries the pipe numbers 0 through 9 with read/write access, opening only pipes that
            // already exist. The first pipe that accepts the handshake is kept.
            for (int i = 0; i < 10; i++)
            {
                IntPtr h = CreateFileW("\\\\.\\pipe\\discord-ipc-" + i, 0xC0000000u, 0u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                if (h == new IntPtr(-1)) continue;
                pipe = h;
                // Resetting sent makes the current activity resend on this new connection.
                if (Write(0, "{\"v\":1,\"client_id\":\"" + clientId + "\"}")) { sent = "\0"; return; }
                Close();
            }
        }

        private static bool Write(int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // A frame is a 4-byte op, then a 4-byte body length, both in machine byte order, then
            // the UTF-8 body. For "{}", that gives a 10-byte frame with length 2.
            byte[] frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            uint written;
            if (!WriteFile(pipe, frame, (uint)frame.Length, out written, IntPtr.Zero) || written != frame.Length) { Close(); return false; }
            return true;
        }

        private static void Drain()
        {
            uint avail, read, left;
            // Peeking first avoids blocking, because ReadFile would wait on an empty pipe. Replies
            // are read at most 64 KiB at a time and thrown away.
            if (!PeekNamedPipe(pipe, IntPtr.Zero, 0, IntPtr.Zero, out avail, out left)) { Close(); return; }
            if (avail == 0) return;
            byte[] buf = new byte[Math.Min(avail, 65536u)];
            if (!ReadFile(pipe, buf, (uint)buf.Length, out read, IntPtr.Zero)) { Close(); return; }
            // Only the op of the first frame in the buffer is checked; an op of 2 drops the
            // connection.
            if (read >= 4 && BitConverter.ToInt32(buf, 0) == 2) Close();
        }

        private static void Close()
        {
            if (pipe != new IntPtr(-1)) { try { CloseHandle(pipe); } catch { } }
            // Resetting pipe to -1 lets Close be called repeatedly, and it makes the loop
            // reconnect later.
            pipe = new IntPtr(-1);
        }
    }
}
