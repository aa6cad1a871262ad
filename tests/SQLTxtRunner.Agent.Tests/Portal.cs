/*
 * Starts stubs/portal.py with python3 for one script, on a loopback port found free, and offers
 * HTTP helpers with bearer token "secreto" to read, cancel and wait on job 1. The static
 * constructor points XDG_DATA_HOME and SQLTXTRUNNER_SQLITE_FOLDER at Root, so profiles and SQLite
 * databases from these tests land in one fresh temp folder. Dispose kills the process if it still
 * runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SQLTxtRunner.Agent;

namespace SQLTxtRunner.Tests;

// Runs the portal stand-in on a free port, with the profile folder and the SQL Server stand-in's
// databases in a fresh temp folder.
public sealed class Portal : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sqltxtrunner-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Process process;
    private readonly HttpClient http = new();
    public readonly string Address;

    static Portal()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("SQLTXTRUNNER_SQLITE_FOLDER", Root);
        Directory.CreateDirectory(Root);
    }

    public Portal(string script)
    {
        var file = Path.Combine(Root, Guid.NewGuid() + ".sql");
        File.WriteAllText(file, script);
        // Port 0 lets the system pick a free port; the listener is stopped so the portal script
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // Walks up from the test binaries until a folder holds stubs/portal.py.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs/portal.py"))) repo = Path.GetDirectoryName(repo)!;
        process = Process.Start(new ProcessStartInfo("python3", $"\"{repo}/stubs/portal.py\" {new Uri(Address).Port} secreto \"{file}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The first output line is awaited so requests start only after the script prints it; the
        // rest is drained on a background thread so the redirected pipe never fills.
        process.StandardOutput.ReadLine();
        new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        http.BaseAddress = new Uri(Address);
        http.DefaultRequestHeaders.Authorization = new("Bearer", "secreto");
    }

    /// <summary>
    /// Each profile gets a fresh database name, so tests never share a SQLite file.
    /// </summary>
    public Profile Profile(string token = "secreto") => new(Address, token, "localhost", "db" + Guid.NewGuid().ToString("N"), false, "sa", "clave", true);

    public JsonElement Job() => JsonDocument.Parse(http.GetStringAsync("api.php?action=job&job_id=1").Result).RootElement;

    public void Cancel() => http.PostAsync("api.php?action=cancel&job_id=1", new StringContent("")).Result.EnsureSuccessStatusCode();

    public JsonElement WaitFor(string state)
    {
        // 600 tries at 100 ms allow about a minute before TimeoutException.
        for (var tries = 0; tries < 600; tries++, Thread.Sleep(100))
            if (Job() is var job && job.GetProperty("state").GetString() == state) return job;
        throw new TimeoutException(state);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }

    // Rows that come slowly, so the script can be cancelled or cut off while it runs.
    public const string Slow = "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 100000)\nSELECT x, length(hex(randomblob(300000))) AS n FROM c";
}
