using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace LanbeLia;

/// The editing engine: a long-lived Python child process that talks JSON-lines over its
/// stdin/stdout. A process (not a DLL) gives crash isolation — a hard native crash in the engine
/// kills the child, which `CallAsync` detects and restarts on the next request.
internal sealed class Engine : IDisposable {
    private static string Module => "raldalix";
    private Process? _p;
    private int _id;
    private StreamWriter? _log;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// Starts the engine in the background so the first user action doesn't wait for it.
    public Task WarmUpAsync() => Task.Run(async () => {
        await _lock.WaitAsync();
        try { Start(); } catch { }
        finally { _lock.Release(); }
    });

    private void Start() {
        // A child that is still running is reused; one that exited, or a null handle after a
        // failed call, leads to a fresh process; an exited one is released first.
        if (_p is { HasExited: false }) return;
        if (!File.Exists(Runtime.Python))
            throw new FileNotFoundException("The app's Python engine is missing. Reinstall LanbeLia Editor.");
        var utf8 = new UTF8Encoding(false);
        var psi = new ProcessStartInfo(Runtime.Python) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = utf8, StandardErrorEncoding = utf8,
            WorkingDirectory = Runtime.Work
        };
        // UTF-8 mode plus PYTHONIOENCODING keeps the child's pipes in the same encoding as the
        // BOM-less UTF-8 readers set here and the runtime's BOM-less UTF-8 stdin writer.
        psi.ArgumentList.Add("-X"); psi.ArgumentList.Add("utf8");
        psi.ArgumentList.Add("-c"); psi.ArgumentList.Add($"from {Module}.server import serve; serve()");
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        psi.Environment["RALDALIX_CACHE"] = Path.Combine(Runtime.Paths.LocalDataDir, "cache");
        _p?.Dispose();
        _p = Process.Start(psi) ?? throw new InvalidOperationException("The engine could not be started.");
        // The log opens only once per Engine and is truncated at that point, so a restart keeps
        // appending to the same file; if the file is locked, stderr is simply dropped.
        try { _log ??= new StreamWriter(Path.Combine(Runtime.Paths.LocalDataDir, "engine.log"), false, utf8) { AutoFlush = true }; }
        catch (IOException) { }
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) try { _log?.WriteLine(e.Data); } catch { } };
        // Stderr is drained asynchronously so a chatty engine cannot fill the pipe and block while
        // stdout is waiting.
        _p.BeginErrorReadLine();
        // The first stdout line is a readiness handshake; it must be consumed here, or the next
        // CallAsync would read it as its reply.
        if (_p.StandardOutput.ReadLine() == null)
            throw new InvalidOperationException("The engine stopped while starting. See engine.log in " + Runtime.Paths.LocalDataDir);
    }

    /// Sends one JSON request line and returns the reply line. Never throws: a dead child yields a
    /// clean error reply and a restart on the next call.
    public async Task<string> CallAsync(JsonObject request) {
        await _lock.WaitAsync();
        try {
            Start();
            // Each request gets a rising id under the lock, so exactly one request is in flight
            // and the next line read is its reply.
            request["id"] = ++_id;
            await _p!.StandardInput.WriteLineAsync(request.ToJsonString());
            await _p.StandardInput.FlushAsync();
            var line = await _p.StandardOutput.ReadLineAsync();
            // End of stream means the child died; releasing and clearing the handle makes the next
            // Start spawn a new one.
            if (line == null) { _p.Dispose(); _p = null; return Fail("The engine stopped. Try again; if it keeps happening, see engine.log in " + Runtime.Paths.LocalDataDir, "crash"); }
            return line;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) {
            _p?.Dispose();
            _p = null;
            return Fail(e.Message, "crash");
        }
        finally { _lock.Release(); }
    }

    public static string Fail(string message, string code = "error") =>
        new JsonObject { ["ok"] = false, ["error"] = message, ["code"] = code }.ToJsonString();

    public void Dispose() {
        try {
            if (_p is { HasExited: false }) {
                _p.StandardInput.WriteLine("{\"cmd\": \"quit\"}");
                // A polite quit gets 1.5 s; after that the whole process tree is killed.
                if (!_p.WaitForExit(1500)) _p.Kill(true);
            }
        }
        catch { }
        _log?.Dispose();
    }
}
