using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvdeLia.Tests;

/// <summary>Starts the python3 stand-ins of <c>stubs/</c> on free ports and stops them on dispose.</summary>
public sealed class StandIns : IDisposable
{
    private readonly List<Process> _processes = new();

    public static string StubsDir { get; } = FindStubsDir();

    /// <summary>Serves the folder over HTTP (python3 -m http.server), as the README does for the arduino-cli archive.</summary>
    public int ServeFolder(string folder) => Start("-m", "http.server", "-b", "127.0.0.1", "-d", folder);

    /// <summary>The board OTA server stand-in, storing what it receives in the folder; it requires the key in the key file.</summary>
    public int StartOtaBoard(string folder, string keyFile) => Start(Path.Combine(StubsDir, "ota_board.py"), "--dir", folder, "--key-file", keyFile, "--port");

    /// <summary>The licence server stand-in, which refuses every activation and release.</summary>
    public int StartLicenseServer() => Start(Path.Combine(StubsDir, "license_server.py"));

    private int Start(params string[] args)
    {
        var port = AppFactory.FreePort();
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // http.server and the licence server take the port as their last positional argument, the OTA stand-in after --port.
        psi.ArgumentList.Add(port.ToString());
        var process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);

        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return port;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException($"python3 {string.Join(' ', args)} did not start.");
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill(entireProcessTree: true);
            process.Dispose();
        }
    }

    private static string FindStubsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(stubs, "arduino-cli"))) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
