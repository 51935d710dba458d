using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Starts the built bridge as the user does (dotnet Security.dll), on a free loopback port with the
// driver stand-in reading a temporary pins file, and kills it when the test is done.
sealed class Bridge : IDisposable
{
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    public readonly int Port;
    public readonly string PinsFile = Path.GetTempFileName();
    public readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Bound };
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    // pins null leaves FT245RL_PINS unset, so the stand-in reports no device.
    public Bridge(string pins, int port = 0, params string[] moreArgs)
    {
        Port = port != 0 ? port : FreePort();
        var start = new ProcessStartInfo("dotnet") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Security.dll"));
        start.ArgumentList.Add("--port=" + Port);
        foreach (var a in moreArgs) start.ArgumentList.Add(a);
        start.Environment.Remove("FT245RL_PINS");
        if (pins != null) {
            File.WriteAllText(PinsFile, pins);
            start.Environment["FT245RL_PINS"] = PinsFile;
        }
        process = new Process { StartInfo = start };
        DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public Uri Url(string path) { return new Uri("http://127.0.0.1:" + Port + path); }

    // Closes the program's input, as Enter at an error's prompt does, waits for the program to end
    // and returns its exit code.
    public int Exit()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit((int)Bound.TotalMilliseconds)) throw new TimeoutException("the bridge did not exit\n" + Output);
        process.WaitForExit();
        return process.ExitCode;
    }

    public void WaitForOutput(string text, TimeSpan? bound = null)
    {
        var deadline = DateTime.UtcNow + (bound ?? Bound);
        while (!Output.Contains(text)) {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("no \"" + text + "\" in\n" + Output);
            Thread.Sleep(20);
        }
    }

    // The sockets the program holds open.
    public int Sockets()
    {
        return Directory.GetFiles("/proc/" + process.Id + "/fd").Count(fd => (new FileInfo(fd).LinkTarget ?? "").StartsWith("socket:"));
    }

    // Sends a request, retrying while the server is not up yet.
    public async Task<HttpResponseMessage> Send(HttpMethod method, string path)
    {
        var deadline = DateTime.UtcNow + Bound;
        while (true) {
            try { return await Http.SendAsync(new HttpRequestMessage(method, Url(path)), HttpCompletionOption.ResponseHeadersRead); }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !process.HasExited) { await Task.Delay(50); }
        }
    }

    // GETs path until its body holds text, and returns the last body.
    public async Task<string> GetUntil(string path, string text)
    {
        var deadline = DateTime.UtcNow + Bound;
        while (true) {
            string body;
            using (var response = await Send(HttpMethod.Get, path)) body = await response.Content.ReadAsStringAsync();
            if (body.Contains(text) || DateTime.UtcNow > deadline) return body;
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit((int)Bound.TotalMilliseconds);
        process.Dispose();
        Http.Dispose();
        File.Delete(PinsFile);
    }
}
