/*
 * Downloads and unpacks one arduino-cli executable into an install folder and runs it as a child
 * process to report its version, install the ESP32 core, install libraries and compile sketches.
 * Every call goes through RunAsync, which returns exit code -1 when the executable is missing or
 * cannot start. It points the CLI's data, download and user folders into the install folder, so
 * cores and libraries are kept there too. Nothing runs before DownloadAndInstallAsync has put the
 * executable in place. Progress lines are passed to the caller's log delegate as they arrive.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace EvdeLia.Services;

/// <summary>
/// A-HAP's own copy of arduino-cli: installed from <c>ArduinoCli:DownloadUrl</c> (a .tar.gz or .zip release
/// archive) into <c>ArduinoCli:InstallDir</c> (default <c>{AppDataPath}/arduino-cli</c>), which also holds
/// its cores, libraries and downloads. Compiles the generated sketches for the firmware builds.
/// </summary>
public class ArduinoCliService
{
    private const string Esp32Core = "esp32:esp32";
    /// <summary>
    /// Passed to every run as the extra board manager URL, so update-index and core install can
    /// resolve esp32:esp32.
    /// </summary>
    private const string Esp32IndexUrl = "https://espressif.github.io/arduino-esp32/package_esp32_index.json";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<ArduinoCliService> _logger;
    private readonly string _installDir;
    private readonly string _downloadUrl;

    public ArduinoCliService(IConfiguration config, MediaStorageOptions media, IHttpClientFactory httpFactory, ILogger<ArduinoCliService> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        // A relative configured path is made absolute against the process's current directory
        // once, at construction.
        _installDir = Path.GetFullPath(config["ArduinoCli:InstallDir"] ?? Path.Combine(media.AppDataPath, "arduino-cli"));
        // Without a configured URL, the address is picked from the running OS and architecture.
        _downloadUrl = config["ArduinoCli:DownloadUrl"] ?? DefaultDownloadUrl();
    }

    public string CliPath => Path.Combine(_installDir, OperatingSystem.IsWindows() ? "arduino-cli.exe" : "arduino-cli");

    public bool IsInstalled => File.Exists(CliPath);

    public async Task<string?> GetInstalledVersionAsync()
    {
        // Returns null on any non-zero exit, including the -1 of a missing executable. Output that
        // is not JSON, or JSON without VersionString, is returned trimmed as the version.
        var (exitCode, output) = await RunAsync(new[] { "version", "--format", "json" }, null, CancellationToken.None);
        if (exitCode != 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(output);
            return doc.RootElement.TryGetProperty("VersionString", out var version) ? version.GetString() : output.Trim();
        }
        catch (JsonException)
        {
            return output.Trim();
        }
    }

    public async Task<bool> IsCoreInstalledAsync()
    {
        var (exitCode, output) = await RunAsync(new[] { "core", "list", "--format", "json" }, null, CancellationToken.None);
        // This is a plain text search for the quoted core id in the JSON output, not a parsed
        // lookup.
        return exitCode == 0 && output.Contains($"\"{Esp32Core}\"");
    }

    public async Task<bool> DownloadAndInstallAsync(Action<string> log)
    {
        // A fresh temp name for each call, so parallel downloads do not share a file. The finally
        // block removes it on every path.
        var archivePath = Path.Combine(Path.GetTempPath(), "arduino-cli-" + Guid.NewGuid().ToString("N"));
        try
        {
            log($"Downloading {_downloadUrl} ...");
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using (var http = _httpFactory.CreateClient())
            using (var response = await http.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(archivePath);
                await response.Content.CopyToAsync(file);
            }
            log($"Downloaded {new FileInfo(archivePath).Length:N0} bytes. Extracting to {_installDir} ...");

            Directory.CreateDirectory(_installDir);
            var exeName = Path.GetFileName(CliPath);
            var found = false;
            // The format is chosen only by the URL's ending: .zip, in any case, is read as a zip,
            // and every other ending is read as gzip-compressed tar.
            if (_downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(archivePath);
                // The first entry whose file name matches is extracted, whatever folder it sits in
                // inside the archive.
                var entry = zip.Entries.FirstOrDefault(e => e.Name == exeName);
                if (entry != null)
                {
                    entry.ExtractToFile(CliPath, overwrite: true);
                    found = true;
                }
            }
            else
            {
                await using var gzip = new GZipStream(File.OpenRead(archivePath), CompressionMode.Decompress);
                using var tar = new TarReader(gzip);
                while (await tar.GetNextEntryAsync() is { } entry)
                {
                    // Directories, links and other entry types are skipped. A regular file matches
                    // by its file name alone, and extraction stops after the first match.
                    if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                        || Path.GetFileName(entry.Name) != exeName)
                        continue;
                    await entry.ExtractToFileAsync(CliPath, overwrite: true);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                log($"The archive holds no {exeName}.");
                return false;
            }
            // The execute bits for user, group and others are added to the existing mode so the
            // extracted file can be started.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(CliPath, File.GetUnixFileMode(CliPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

            // Running the version command confirms that the file actually executes on this
            // machine, not just that it was extracted.
            var version = await GetInstalledVersionAsync();
            if (version == null)
            {
                log("The installed arduino-cli does not run.");
                return false;
            }
            log($"arduino-cli {version} installed.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "arduino-cli download from {Url} failed", _downloadUrl);
            log($"Download failed: {ex.Message}");
            return false;
        }
        finally
        {
            // A download that failed before the file was created leaves nothing to delete, and
            // File.Delete does not throw on a missing file.
            File.Delete(archivePath);
        }
    }

    public async Task InstallEsp32CoreAsync(Action<string> log)
    {
        log("Updating the board index...");
        // The install runs only if the index update succeeded. The final message reports the exit
        // code of whichever step ran last.
        var (exitCode, _) = await RunAsync(new[] { "core", "update-index" }, log, CancellationToken.None);
        if (exitCode == 0)
        {
            log($"Installing {Esp32Core} (this can take several minutes)...");
            (exitCode, _) = await RunAsync(new[] { "core", "install", Esp32Core }, log, CancellationToken.None);
        }
        log(exitCode == 0 ? "ESP32 core installed." : $"ESP32 core install failed (exit code {exitCode}).");
    }

    /// <summary>Installs the named libraries from the Arduino library index; true when all are present.</summary>
    public async Task<bool> InstallLibrariesAsync(IEnumerable<string> libraries, Action<string> log, CancellationToken ct)
    {
        // All names go to one lib install call, so a single failing library makes the whole call
        // return false.
        var (exitCode, _) = await RunAsync(new[] { "lib", "install" }.Concat(libraries).ToArray(), log, ct);
        return exitCode == 0;
    }

    /// <summary>Compiles the sketch folder for the board; returns the path of the .bin, or null when compiling failed.</summary>
    public async Task<string?> CompileAsync(string sketchDir, string fqbn, string outputDir, Action<string> log, CancellationToken ct)
    {
        Directory.CreateDirectory(outputDir);
        var (exitCode, _) = await RunAsync(new[] { "compile", "--fqbn", fqbn, "--output-dir", outputDir, sketchDir }, log, ct);
        // The .bin is looked for under the sketch folder's name. For example, sketchDir
        // "/w/sketches/board_3/" is trimmed to "board_3", giving "board_3.ino.bin" in outputDir.
        // An exit code of 0 with that file missing still returns null.
        var binPath = Path.Combine(outputDir, Path.GetFileName(sketchDir.TrimEnd(Path.DirectorySeparatorChar)) + ".ino.bin");
        return exitCode == 0 && File.Exists(binPath) ? binPath : null;
    }

    /// <summary>
    /// Runs the CLI with its directories under the install folder, passing each output line to the log.
    /// Cancelling kills the process and throws.
    /// </summary>
    private async Task<(int ExitCode, string Output)> RunAsync(string[] args, Action<string>? log, CancellationToken ct)
    {
        // Without the executable, no process starts and the caller gets -1.
        if (!IsInstalled) return (-1, "arduino-cli is not installed.");

        var psi = new ProcessStartInfo(CliPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = _installDir
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // These variables keep the CLI's data, downloads and sketchbook under the install folder
        // instead of the user's default Arduino folders.
        psi.Environment["ARDUINO_DIRECTORIES_DATA"] = Path.Combine(_installDir, "data");
        psi.Environment["ARDUINO_DIRECTORIES_DOWNLOADS"] = Path.Combine(_installDir, "staging");
        psi.Environment["ARDUINO_DIRECTORIES_USER"] = Path.Combine(_installDir, "user");
        psi.Environment["ARDUINO_BOARD_MANAGER_ADDITIONAL_URLS"] = Esp32IndexUrl;

        var output = new StringBuilder();
        using var process = new Process { StartInfo = psi };
        // One handler serves both stdout and stderr. Their events can arrive on different threads,
        // so the buffer is locked. A null line marks the end of a stream and is dropped.
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
            log?.Invoke(e.Data);
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;

        try
        {
            // A start failure is reported as exit code -1 with the exception message as output,
            // rather than thrown.
            process.Start();
        }
        catch (Exception ex)
        {
            log?.Invoke($"arduino-cli could not start: {ex.Message}");
            return (-1, ex.Message);
        }
        // Reading starts only after Start. Without these calls the data events would never fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed so that compiler child processes stop too.
            // Rethrowing lets the caller see the cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }
        // The lock ensures no late handler is still appending while the final text is read.
        lock (output) return (process.ExitCode, output.ToString());
    }

    private static string DefaultDownloadUrl()
    {
        // Only Windows and macOS are detected by name, and every other OS maps to Linux. Arm64
        // maps to ARM64, 32-bit Arm to ARMv7, and any other architecture to 64bit. For example,
        // Linux on Arm64 gives arduino-cli_latest_Linux_ARM64.tar.gz.
        var os = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "ARM64",
            Architecture.Arm => "ARMv7",
            _ => "64bit"
        };
        return $"https://downloads.arduino.cc/arduino-cli/arduino-cli_latest_{os}_{arch}.{(OperatingSystem.IsWindows() ? "zip" : "tar.gz")}";
    }
}
