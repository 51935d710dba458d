/*
 * Exposes the pin state of the first FTDI D2XX device over a loopback HTTP server. Main opens
 * device index 0 and switches it to asynchronous bit-bang mode. It then starts a background thread
 * that polls the pins about every 5 ms, and accepts TCP connections, handing each one to the
 * thread pool. The poll thread stores the latest byte in lastPinState and, on each change, pushes
 * a Server-Sent Events message to every registered /signals stream. Handlers share the clients
 * list under clientsLock. The device handle is opened before polling starts and closed once the
 * accept loop ends or the listener fails to start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// ZALBETRA X — FT245RL Web Bridge
// =============================================
// FTDI D2XX の P.G.pin を HTTP/SSE で公開するローカルブリッジ。
// 起動すると http://127.0.0.1:38245/ で待ち受け、
// 1) /          → sanity check 用の JSON
// 2) /signals   → SSE で {j1,j2,ts} をブロードキャスト
// ブラウザの診断ページは EventSource で接続する。

class Program
{
    // FTDI D2XX の状態コード (FT_STATUS)
    const uint FT_OK             = 0;
    const uint FT_DEVICE_NOT_FOUND = 2;

    /// <summary>
    /// Mode argument for FT_SetBitMode that selects asynchronous bit-bang; Main applies it with
    /// mask 0x00.
    /// </summary>
    const byte BIT_MODE_ASYNC_BB = 0x01;

    /// <summary>
    /// Each entry point returns an FT_STATUS code compared against FT_OK; calls throw
    /// DllNotFoundException if ftd2xx.dll cannot be loaded, a case the first call in Main catches
    /// explicitly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_CreateDeviceInfoList(ref uint numDevs);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_Open(int deviceIndex, ref System.IntPtr handle);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_Close(System.IntPtr handle);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_SetBaudRate(System.IntPtr handle, uint baudRate);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_SetBitMode(System.IntPtr handle, byte mask, byte mode);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_GetBitMode(System.IntPtr handle, ref byte pinState);

    [System.Runtime.InteropServices.DllImport("ftd2xx.dll")]
    static extern uint FT_SetLatencyTimer(System.IntPtr handle, byte latency);

    /// <summary>
    /// Handle for device index 0, filled by FT_Open and shared by Main and the poll thread.
    /// </summary>
    static System.IntPtr ftHandle = System.IntPtr.Zero;
    /// <summary>
    /// Loop flag for the poll thread, the accept loop and the SSE keep-alive loops; volatile so the
    /// poll thread sees Main's change on the listener-failure path before Join.
    /// </summary>
    static volatile bool running = true;

    // SSE 配信用のクライアント一覧 & ロック
    class SseClient { public NetworkStream Stream; public volatile bool Closed; }
    static readonly object clientsLock = new object();
    /// <summary>
    /// Registered /signals streams; Broadcast and keep-alive writes both hold clientsLock, so
    /// writes to one stream never interleave.
    /// </summary>
    static readonly List<SseClient> clients = new List<SseClient>();
    /// <summary>
    /// Most recent successfully read pin byte, written by the poll thread and read for /health and
    /// the first SSE event; 0xFF until a read succeeds.
    /// </summary>
    static byte lastPinState = 0xFF;

    static int Main(string[] args)
    {
        int port = 38245;
        foreach (var a in args)
        {
            if (a.StartsWith("--port=")) {
                int p;
                // Example: --port=8080 gives Substring(7) "8080"; --port=70000 or --port=abc fails
                // the checks and the current value stays. A later valid argument overrides an
                // earlier one.
                if (int.TryParse(a.Substring(7), out p) && p > 0 && p < 65536) port = p;
            }
        }

        Console.Title = "ZALBETRA X  FT245RL Web Bridge";
        PrintBanner(port);

        // 1) デバイスを開く
        uint numDevs = 0;
        uint status;
        try { status = FT_CreateDeviceInfoList(ref numDevs); }
        catch (System.DllNotFoundException) {
            FatalError("ftd2xx.dll が見つかりません。", "同じフォルダに ftd2xx.dll を置くか、FTDI D2XX ドライバを");
            return 3;
        }
        // A zero device count is treated like a failed enumeration; both exit with code 3, the
        // same as a missing DLL.
        if (status != FT_OK || numDevs == 0) {
            FatalError("FT245RL デバイスが見つかりません。", "USB ケーブルを挿し直してから再度起動してください。");
            return 3;
        }

        status = FT_Open(0, ref ftHandle);
        if (status != FT_OK) {
            FatalError("FTDI デバイスを開けません (status=" + status + ")。", "他のアプリが占有している可能性があります (ZALBETRA X 本体が起動中なら終了して再試行)。");
            return 2;
        }

        // Latency and baud rate are applied best-effort, with status ignored and exceptions
        // swallowed, unlike the bit-mode call below.
        try { FT_SetLatencyTimer(ftHandle, 1); } catch {}
        try { FT_SetBaudRate(ftHandle, 9600); } catch {}
        // Mask 0x00 sets no pins as outputs, so the bridge only reads; on failure the handle is
        // closed before exiting with code 2.
        status = FT_SetBitMode(ftHandle, 0x00, BIT_MODE_ASYNC_BB);
        if (status != FT_OK) { FT_Close(ftHandle); FatalError("Bit-Bang モード設定失敗 (status=" + status + ")", "デバイスを差し直してください。"); return 2; }

        Console.WriteLine("[info] FTDI device opened  (numDevs=" + numDevs + ")");
        Console.WriteLine("[info] HTTP server listening at http://127.0.0.1:" + port + "/");
        Console.WriteLine();
        Console.WriteLine("ブラウザで https://bridge-diagnose.example/diagnose/ を開き、");
        Console.WriteLine("「FT245RL (ブリッジ経由)」タブで接続ボタンを押してください。");
        Console.WriteLine();
        Console.WriteLine("このウィンドウを閉じるとブリッジも終了します。");
        Console.WriteLine("=============================================");

        // 2) バックグラウンドポーリングスレッド
        var pollThread = new Thread(PollThread);
        // Background thread, so it cannot keep the process alive after Main returns.
        pollThread.IsBackground = true;
        pollThread.Name = "ftdi-poll";
        pollThread.Start();

        // 3) HTTPサーバーを起動
        TcpListener listener;
        try {
            // Binds to loopback only, so the server is reachable from this machine alone.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        } catch (SocketException ex) {
            // Stop polling and wait for the thread before closing the handle it reads from.
            running = false; pollThread.Join();
            FT_Close(ftHandle);
            FatalError("ポート " + port + " が使用中です (" + ex.Message + ")", "他のブリッジが動いていないか確認してください。");
            return 5;
        }

        while (running)
        {
            try {
                // Accept blocks; each connection, including long-lived SSE ones, runs on a pool
                // thread so this loop keeps accepting. A SocketException ends the loop and falls
                // through to cleanup.
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(state => HandleClient((TcpClient)state), client);
            } catch (SocketException) { break; }
        }

        try { listener.Stop(); } catch {}
        try { FT_Close(ftHandle); } catch {}
        return 0;
    }

    static void PollThread()
    {
        // prev starts at 0xFF, but first forces the first successful read to be broadcast whatever
        // its value.
        byte prev = 0xFF;
        bool first = true;
        int errCount = 0;
        while (running)
        {
            byte pin = 0xFF;
            uint rc;
            // An exception from the native call is mapped to a non-OK code so it counts as a
            // failure.
            try { rc = FT_GetBitMode(ftHandle, ref pin); }
            catch { rc = 0xFFFFFFFF; }

            if (rc != FT_OK) {
                errCount++;
                // After 20 consecutive failures (about 100 ms of 5 ms sleeps plus call time) a
                // warning is printed and polling pauses 1 s; the counter restarts, so a lasting
                // failure warns roughly every 1.1 s.
                if (errCount >= 20) {
                    Console.WriteLine("[warn] FT_GetBitMode 連続失敗、デバイス切断の可能性");
                    Thread.Sleep(1000);
                    errCount = 0;
                }
            } else {
                errCount = 0;
                lastPinState = pin;

                // Only changes are broadcast; a steady pin value produces no SSE traffic apart
                // from keep-alives.
                if (first || pin != prev) {
                    Broadcast(pin);
                    prev = pin;
                    first = false;
                }
            }
            Thread.Sleep(5);
        }
    }

    static void Broadcast(byte j1)
    {
        // Milliseconds since the Unix epoch from UTC. Example for pin 5: data:
        // {"j1":5,"j2":0,"ts":<ms>} then a blank line, which ends the SSE event; j2 is always 0.
        long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        string json = "{\"j1\":" + j1 + ",\"j2\":0,\"ts\":" + nowMs + "}";
        string sse = "data: " + json + "\n\n";
        byte[] data = Encoding.UTF8.GetBytes(sse);

        // Failed or closed clients are collected and removed after the loop, since removing during
        // foreach would break the enumeration. Writes happen under the lock, so a slow client
        // delays the poll thread.
        lock (clientsLock) {
            var dead = new List<SseClient>();
            foreach (var c in clients) {
                if (c.Closed) { dead.Add(c); continue; }
                try { c.Stream.Write(data, 0, data.Length); c.Stream.Flush(); }
                catch { c.Closed = true; dead.Add(c); }
            }
            foreach (var d in dead) clients.Remove(d);
        }
    }

    static void HandleClient(TcpClient client)
    {
        try {
            client.NoDelay = true;
            // If no request line arrives within 5 s, ReadLine throws and the outer catch logs and
            // closes.
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();
            var reader = new System.IO.StreamReader(stream, Encoding.ASCII);
            string reqLine = reader.ReadLine() ?? "";
            // Example: "GET /signals HTTP/1.1" gives method GET and path /signals. Paths match
            // exactly, so /signals?x=1 falls through to 404.
            string[] parts = reqLine.Split(' ');
            if (parts.Length < 2) { client.Close(); return; }
            string method = parts[0];
            string path = parts[1];

            // ヘッダー本文を読み捨て
            string line;
            // Header lines are consumed up to the blank line and ignored; no request body is read.
            while ((line = reader.ReadLine()) != null && line.Length > 0) {}

            // プリフライト
            if (method == "OPTIONS") {
                // A CORS preflight gets 204 with allow headers for any path.
                WriteResponse(stream, "204 No Content", null, null);
                client.Close();
                return;
            }

            if (path == "/" || path == "/health") {
                // lastPin is the decimal byte, e.g. 255 before the first successful poll.
                string json = "{\"ok\":true,\"bridge\":\"ft245rl-web\",\"version\":\"1\",\"lastPin\":" + lastPinState + "}";
                WriteResponse(stream, "200 OK", "application/json", json);
                client.Close();
                return;
            }

            if (path == "/signals") {
                // SSE ヘッダーを返す
                string hdr = "HTTP/1.1 200 OK\r\n"
                    + "Content-Type: text/event-stream; charset=utf-8\r\n"
                    + "Cache-Control: no-cache\r\n"
                    + "Connection: keep-alive\r\n"
                    + "Access-Control-Allow-Origin: *\r\n"
                    + "Access-Control-Allow-Headers: Content-Type\r\n"
                    + "X-Accel-Buffering: no\r\n\r\n";
                byte[] hb = Encoding.UTF8.GetBytes(hdr);
                // These headers carry no Content-Length, so the response stays open for events.
                stream.Write(hb, 0, hb.Length);
                stream.Flush();

                // 最初の現状値を送信
                long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                // The current value is sent at once, so a new client need not wait for the next
                // pin change.
                string initial = "data: {\"j1\":" + lastPinState + ",\"j2\":0,\"ts\":" + nowMs + "}\n\n";
                byte[] ib = Encoding.UTF8.GetBytes(initial);
                stream.Write(ib, 0, ib.Length);
                stream.Flush();

                var c = new SseClient();
                c.Stream = stream;
                c.Closed = false;
                // Registered only after the initial writes, so Broadcast cannot write to this
                // stream before its headers.
                lock (clientsLock) clients.Add(c);
                Console.WriteLine("[info] SSE client connected (" + clients.Count + " total)");

                // クライアント切断まで待機(コメント行で keep-alive のみ)
                while (running && !c.Closed) {
                    // This thread stays blocked for the whole connection; once a Broadcast or
                    // keep-alive write fails, the loop exits after its current sleep, up to 15 s
                    // later.
                    Thread.Sleep(15000);
                    try {
                        // A line starting with a colon is an SSE comment that EventSource ignores,
                        // but it keeps traffic flowing on the connection.
                        byte[] ka = Encoding.UTF8.GetBytes(": keepalive\n\n");
                        // Holding clientsLock keeps this write from interleaving with a Broadcast
                        // write to the same stream.
                        lock (clientsLock) { stream.Write(ka, 0, ka.Length); stream.Flush(); }
                    } catch { c.Closed = true; }
                }
                client.Close();
                Console.WriteLine("[info] SSE client disconnected");
                return;
            }

            // 404
            WriteResponse(stream, "404 Not Found", "text/plain", "Not found\n");
            client.Close();
        }
        catch (Exception ex) {
            Console.WriteLine("[warn] HandleClient: " + ex.Message);
            try { client.Close(); } catch {}
        }
    }

    /// <summary>
    /// Builds a complete non-streaming response with Connection: close and CORS headers; callers
    /// close the client afterwards.
    /// </summary>
    static void WriteResponse(NetworkStream stream, string status, string contentType, string body)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
        sb.Append("Access-Control-Allow-Origin: *\r\n");
        sb.Append("Access-Control-Allow-Methods: GET, OPTIONS\r\n");
        sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
        sb.Append("Connection: close\r\n");
        if (contentType != null) {
            sb.Append("Content-Type: ").Append(contentType).Append("; charset=utf-8\r\n");
        }
        if (body != null) {
            byte[] b = Encoding.UTF8.GetBytes(body);
            // Content-Length counts UTF-8 bytes, not characters; "Not found\n" is 10 bytes.
            sb.Append("Content-Length: ").Append(b.Length).Append("\r\n");
            sb.Append("\r\n");
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(b, 0, b.Length);
        } else {
            // A null body, as for the 204 preflight, still sends an explicit zero length.
            sb.Append("Content-Length: 0\r\n");
            sb.Append("\r\n");
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
        }
        stream.Flush();
    }

    static void PrintBanner(int port)
    {
        Console.WriteLine("=============================================");
        Console.WriteLine(" ZALBETRA X  FT245RL Web Bridge");
        Console.WriteLine(" Version 1.0");
        Console.WriteLine("=============================================");
    }

    /// <summary>
    /// Prints the error and blocks until Enter so the message stays readable before Main returns
    /// its exit code; a null hint is skipped.
    /// </summary>
    static void FatalError(string title, string hint)
    {
        Console.WriteLine();
        Console.WriteLine("[error] " + title);
        if (hint != null) Console.WriteLine("        " + hint);
        Console.WriteLine();
        Console.WriteLine("Enter キーで終了...");
        try { Console.ReadLine(); } catch {}
    }
}
