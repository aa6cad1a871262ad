using System.Collections.Concurrent;
using SQLTxtRunner.Agent;

namespace SQLTxtRunner.Tests;

public class AgentTests
{
    private static readonly string NL = Environment.NewLine;

    private static (Task Agent, ConcurrentQueue<string> Statuses, CancellationTokenSource Stop) Start(Portal portal)
    {
        var statuses = new ConcurrentQueue<string>();
        var stop = new CancellationTokenSource();
        return (Task.Run(() => AgentWorker.Run(portal.Profile(), statuses.Enqueue, stop.Token)), statuses, stop);
    }

    private static async Task<string> StopAndFindTxt(Task agent, ConcurrentQueue<string> statuses, CancellationTokenSource stop)
    {
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => agent);
        // Single fails unless exactly one status contains "TXT local: "; the path is the text
        // after it.
        return statuses.Select(status => status.Split(["TXT local: "], 2, StringSplitOptions.None)).Single(parts => parts.Length == 2)[1];
    }

    [Fact]
    public async Task RunsAQueuedScriptAndRelaysItsOutputAndGrid()
    {
        using var portal = new Portal("SELECT 'ñandú' AS animal, NULL AS nada\nGO");
        var (agent, statuses, stop) = Start(portal);
        var job = portal.WaitFor("completed");
        var file = await StopAndFindTxt(agent, statuses, stop);
        // The TXT goes under ProfileStore.Folder in results, named from job 1.
        Assert.StartsWith(Path.Combine(ProfileStore.Folder, "results", "job-1-"), file);
        Assert.Equal(File.ReadAllText(file), job.GetProperty("output").GetString());
        Assert.Contains(NL + "ñandú ", File.ReadAllText(file));
        var grid = job.GetProperty("grid_events").EnumerateArray().ToArray();
        Assert.Equal(["start", "row", "end"], grid.Select(e => e.GetProperty("type").GetString()));
        // SQL NULL arrives as a JSON null, which GetString turns into null.
        Assert.Equal(["ñandú", null], grid[1].GetProperty("Values").EnumerateArray().Select(value => value.GetString()));
    }

    [Fact]
    public async Task CancelFromThePortalStopsTheScriptAndKeepsThePartialTxt()
    {
        using var portal = new Portal(Portal.Slow);
        var (agent, statuses, stop) = Start(portal);
        portal.WaitFor("running");
        portal.Cancel();
        portal.WaitFor("cancelled");
        Assert.EndsWith("Ejecución cancelada. La salida parcial se ha conservado." + NL, File.ReadAllText(await StopAndFindTxt(agent, statuses, stop)));
    }

    [Fact]
    public async Task RelayFailureCancelsTheScriptAndStopsTheAgent()
    {
        // No using here, since disposing the portal while the script runs is the point of the
        // test.
        var portal = new Portal(Portal.Slow);
        var (agent, _, _) = Start(portal);
        portal.WaitFor("running");
        // Killing the portal process makes relaying fail mid-script; the worker must then throw
        // and name the TXT that holds the partial output.
        portal.Dispose();
        var error = await Assert.ThrowsAsync<Exception>(() => agent);
        var parts = error.Message.Split(["Consulta el TXT local: "], StringSplitOptions.None);
        Assert.Equal("No se retransmite ni reejecuta automáticamente el SQL. ", parts[0]);
        Assert.EndsWith("Ejecución cancelada. La salida parcial se ha conservado." + NL, File.ReadAllText(parts[1]));
    }

    [Fact]
    public async Task APortalRefusingTheTokenStopsTheAgent()
    {
        using var portal = new Portal("SELECT 1");
        // Token "otro" differs from the portal's "secreto", and no cancellation is given, so the
        // worker must stop by itself on the 401.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AgentWorker.Run(portal.Profile("otro"), _ => { }, default));
        Assert.StartsWith("El portal respondió 401.", error.Message);
    }
}
