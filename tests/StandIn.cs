using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace EvdeLia.Tests;

/// <summary>
/// A stand-in server run as a child process on a free port; its output is collected and it is killed on dispose.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public int Port { get; } = FreePort();

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <param name="arguments">Command arguments; "{port}" is replaced by the port.</param>
    public StandIn(string fileName, params string[] arguments)
    {
        var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument.Replace("{port}", Port.ToString()));
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"{fileName} did not listen on {Port}: {Output}");
    }

    /// <summary>The repository's stubs/ folder.</summary>
    public static string StubPath(string file)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", file);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
