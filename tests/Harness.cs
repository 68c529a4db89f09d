// Test helpers: the server stand-in on a free loopback port, and the client run the way stubs/Host runs it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zenvorix.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvorix.Tests;

/// <summary>
/// Each instance owns a fresh temp folder with two token files and one running server process,
/// started by `dotnet` on a built Server.dll. Dispose kills that process tree and deletes the
/// folder, so each test wraps its servers in `using`.
/// </summary>
public sealed class Server : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries' folder until one holds
    /// Zenvorix.Spectator.csproj. Every stubs and fixtures path is built from it.
    /// </summary>
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public readonly string Folder = Directory.CreateTempSubdirectory("zenvorix-").FullName;
    public readonly string Url, AdminFile, AccountFile;
    readonly string[] options;
    Process process;

    public Server(params string[] options)
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so the
        // server process can bind that port, and Url ends in ":" plus that number.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // Each token is a prefix plus a new GUID in "N" form (32 hex digits, no hyphens), so every
        // instance has its own admin and account tokens.
        File.WriteAllText(AdminFile = Path.Combine(Folder, "admin.token"), "admin-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(AccountFile = Path.Combine(Folder, "account.token"), "account-" + Guid.NewGuid().ToString("N"));
        this.options = options;
        Start();
    }

    public void Start()
    {
        // Several builds may sit under bin, for example one per configuration or framework. The
        // Server.dll written most recently is the one run.
        var dll = Directory.GetFiles(Path.Combine(Repo, "stubs/Server/bin"), "Server.dll", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--port", Url.Split(':')[2], "--world", Path.Combine(Repo, "stubs/Server/world.json"), "--admin-token-file", AdminFile, "--account-token-file", AccountFile }.Concat(options))
            info.ArgumentList.Add(arg);
        process = Process.Start(info);
        // Start returns once an output line contains "Now listening", or when the output ends.
        for (string line; (line = process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening");) { }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, and WaitForExit returns only after it is gone.
    /// </summary>
    public void Stop() { process.Kill(true); process.WaitForExit(); }
    public void Dispose() { Stop(); Directory.Delete(Folder, true); }

    // The client with the settings the README gives; `account` adds the player's credential.
    public GameHost Client(bool account, params string[] args) => Run.Client(Url, AdminFile, account ? AccountFile : null, args);

    /// <summary>
    /// Each call goes up one folder. TrimEnd('/') keeps a trailing slash from making
    /// GetDirectoryName return the same folder.
    /// </summary>
    static string FindRepo(string folder) => File.Exists(Path.Combine(folder, "Zenvorix.Spectator.csproj")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/')));
}

public static class Run
{
    public static GameHost Client(string url, string adminFile, string accountFile, params string[] args)
    {
        // Settings reach the client through process-wide environment variables and the current
        // directory, so every GameHost sees the values set last. A null value removes the
        // variable, which is how an offline client gets none.
        Environment.SetEnvironmentVariable("ZENVORIX_OBSERVER_URL", url);
        Environment.SetEnvironmentVariable("ZENVORIX_ADMIN_TOKEN_FILE", adminFile);
        Environment.SetEnvironmentVariable("ZENVORIX_ACCOUNT_TOKEN_FILE", accountFile);
        Directory.SetCurrentDirectory(Server.Repo);
        return new GameHost(args);
    }

    // Runs frames until the condition holds or the seconds pass; returns the condition.
    public static bool Until(this GameHost host, Func<bool> condition, double seconds = 10)
    {
        // Sixty frames per requested second, run in batches of 6. With the default of 10 seconds
        // that is up to 600 frames, checked every 6. It stops early if the host quits, and the
        // condition is evaluated once more for the result.
        for (var frames = (int)(seconds * 60); frames > 0 && !condition() && !host.Quit; frames -= 6) host.RunFrames(6);
        return condition();
    }

    /// <summary>
    /// Compares ordinally against every line Screen returns.
    /// </summary>
    public static bool Shows(this GameHost host, string text) => host.Screen().Any(line => line.Contains(text, StringComparison.Ordinal));

    public static void Type(this GameHost host, params string[] commands) { foreach (var command in commands) host.Execute(command); }
}
