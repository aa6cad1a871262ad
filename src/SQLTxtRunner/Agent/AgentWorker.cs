/*
 * Polls the portal for SQL jobs, runs each one on a background task against the profile's SQL
 * Server, and relays output text and grid events back in chunks. The run task and the relay loop
 * share two concurrent queues: the run task fills them and the loop drains them. A linked
 * cancellation source lets three things end a run: the outer stop token, a 30-minute limit, or a
 * cancel flag in the portal's reply. If relaying fails, the run is cancelled, the local TXT is
 * kept and the method throws rather than retrying the job.
 */
using Microsoft.Data.SqlClient;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SQLTxtRunner.Agent;

public static class AgentWorker
{
    /// <summary>
    /// Serializes data as the JSON body and posts it to api.php relative to the client's base
    /// address, with action as a query parameter. A non-success status throws; otherwise the whole
    /// reply body is returned as a JsonElement.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string action, object data, CancellationToken token)
    {
        using var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync($"api.php?action={action}", content, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"El portal respondió {(int)response.StatusCode}. Revisa la conexión o la salida local.");
        return await response.Content.ReadFromJsonAsync<JsonElement>(token).ConfigureAwait(false);
    }

    public static async Task Run(Profile profile, Action<string> status, CancellationToken stop)
    {
        using var http = new HttpClient { BaseAddress = new Uri(profile.Portal), Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SQLTxtRunnerAgent/0.3");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", profile.Token);
        while (!stop.IsCancellationRequested)
        {
            status("Conectado · esperando solicitudes de la web.");
            var claim = await Post(http, "agent_claim", new { }, stop);
            var job = claim.GetProperty("job");
            // A null job means nothing is queued, so the loop waits 2 s and polls again. The delay
            // throws if stop is cancelled meanwhile.
            if (job.ValueKind == JsonValueKind.Null) { await Task.Delay(2_000, stop); continue; }
            var id = job.GetProperty("id").GetInt64();
            // Numbers the updates sent for this job; the first Send uses 1.
            var sequence = 0;
            // The Guid suffix keeps a later job with the same id from overwriting an earlier TXT.
            var file = Path.Combine(ProfileStore.Folder, "results", $"job-{id}-{Guid.NewGuid():N}.txt");
            var pending = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var grids = new System.Collections.Concurrent.ConcurrentQueue<GridEvent>();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using var execution = CancellationTokenSource.CreateLinkedTokenSource(stop);
            execution.CancelAfter(TimeSpan.FromMinutes(30));
            var finalState = "completed";
            var relayFailed = false;
            // Every exception is turned into finalState inside the task, so awaiting run below
            // does not throw.
            var run = Task.Run(() =>
            {
                try
                {
                    var encoding = Enum.Parse<SqlEncoding>(job.GetProperty("encoding").GetString()!);
                    // The script arrives as base64. The encoding text must match an SqlEncoding
                    // member name, or Enum.Parse throws and the job ends as failed.
                    var decoded = SqlFileReader.Decode(Convert.FromBase64String(job.GetProperty("script").GetString()!), encoding);
                    var batches = BatchParser.Parse(decoded.Text);
                    if (batches.Count == 0) throw new Exception("SQL vacío.");
                    var builder = new SqlConnectionStringBuilder
                    {
                        DataSource = profile.Server,
                        InitialCatalog = profile.Database,
                        IntegratedSecurity = profile.Windows,
                        UserID = profile.Windows ? "" : profile.User,
                        Password = profile.Windows ? "" : profile.Password,
                        Encrypt = SqlConnectionEncryptOption.Mandatory,
                        TrustServerCertificate = profile.Trust,
                        Pooling = false,
                        ConnectTimeout = 15,
                        ApplicationName = "SQLTxtRunner Web Agent"
                    };
                    var result = Runner.Run(builder.ConnectionString, batches, file, false, 300, pending.Enqueue, status, execution.Token, grid =>
                    {
                        // An event above 150,000 UTF-8 bytes is replaced by a warning with the
                        // same id, so no single event nears the 180,000-byte batch cap.
                        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(grid)) > 150_000)
                            grids.Enqueue(new GridEvent("warning", grid.id, null, null, null, "Una fila supera el límite del grid; consulte el TXT para esa fila."));
                        else grids.Enqueue(grid);
                    });
                    if (result.Errors > 0) finalState = "completed_with_errors";
                }
                catch (OperationCanceledException) { finalState = "cancelled"; }
                catch (Exception ex) { finalState = "failed"; pending.Enqueue("No se pudo completar: " + ex.Message + Environment.NewLine); }
            });
            // Each call takes one sequence number and reuses it over up to 3 attempts 1 s apart.
            // It passes CancellationToken.None, so the final update is still sent after stop. A
            // cancel flag in the reply cancels execution, which Runner observes.
            async Task Send(string text, string state, GridEvent[] gridEvents)
            {
                sequence++;
                Exception? last = null;
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        var result = await Post(http, "agent_update", new { job_id = id, sequence, output = text, state, grid_events = gridEvents }, CancellationToken.None);
                        if (result.GetProperty("cancel").GetBoolean()) execution.Cancel();
                        return;
                    }
                    catch (Exception ex) { last = ex; await Task.Delay(1_000); }
                }
                throw last!;
            }
            try
            {
                var buffer = "";
                // A pass sends an update even when the chunk and grid batch are empty, so the
                // portal is polled at least every second and can request a cancel.
                while (!run.IsCompleted || !pending.IsEmpty || !grids.IsEmpty || buffer.Length > 0)
                {
                    while (buffer.Length < 20_000 && pending.TryDequeue(out var next)) buffer += next;
                    var take = Math.Min(20_000, buffer.Length);
                    // Keeps surrogate pairs whole: if character 20,000 is a high surrogate, 19,999
                    // are sent and the pair starts the next chunk.
                    if (take > 0 && char.IsHighSurrogate(buffer[take - 1])) take--;
                    var chunk = buffer[..take]; buffer = buffer[take..];
                    var gridBatch = new List<GridEvent>();
                    var gridBytes = 0;
                    // Peeks before dequeuing, so an event that would push the batch past 180,000
                    // bytes waits for the next pass. The first event is always taken, so the queue
                    // cannot stall.
                    while (grids.TryPeek(out var nextGrid))
                    {
                        var size = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(nextGrid));
                        if (gridBatch.Count > 0 && gridBytes + size > 180_000) break;
                        if (!grids.TryDequeue(out var grid)) break;
                        gridBatch.Add(grid); gridBytes += size;
                    }
                    await Send(chunk, "running", gridBatch.ToArray());
                    // Waits up to 1 s, returning early when the run finishes.
                    await Task.WhenAny(run, Task.Delay(1_000));
                }
                await run;
                // The closing update carries no text, only the final state.
                await Send("", finalState, Array.Empty<GridEvent>());
                status($"Ejecución {id} · {finalState} · TXT local: {file}");
            }
            catch
            {
                // Reached once an update fails three times. The run is cancelled and awaited so it
                // stops before the method reports the kept TXT.
                relayFailed = true;
                execution.Cancel();
                await run;
                status("Salida web interrumpida. TXT local conservado: " + file);
            }
            // Thrown after the catch, so it ends Run instead of polling for the next job.
            if (relayFailed) throw new Exception("No se retransmite ni reejecuta automáticamente el SQL. Consulta el TXT local: " + file);
        }
        // Reached only when the loop exits on stop; it makes the caller see a cancellation.
        stop.ThrowIfCancellationRequested();
    }
}
