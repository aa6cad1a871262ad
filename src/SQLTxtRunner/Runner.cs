/*
 * Runs a list of SQL batches over one connection. Each result set is written as a text table to a
 * UTF-8 output file, every line is mirrored to the display callback, and optional grid events are
 * raised per result set. Server info messages and errors come in through InfoMessage, go into a
 * queue, and are drained between steps so they appear near the rows that produced them.
 * Recoverable SQL errors skip to the next repetition or batch. Cancellation or any other failure
 * ends the run and rethrows, leaving the partial file in place.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text;

namespace SQLTxtRunner
{
    public static class Runner
    {
        public static RunOutcome Run(string connectionString, List<Batch> batches,
            string output, bool overwrite, int timeout,
            Action<string> display, Action<string> status, CancellationToken cancel,
            Action<Agent.GridEvent>? grid = null)
        {
            // When overwrite is false, CreateNew throws if the file already exists. FileShare.Read
            // lets other processes read the output while it is being written, and
            // UTF8Encoding(true) writes a byte-order mark.
            using var file = new StreamWriter(new FileStream(output,
                overwrite ? FileMode.Create : FileMode.CreateNew,
                FileAccess.Write, FileShare.Read), new UTF8Encoding(true));

            var messages = new ConcurrentQueue<string>();
            var sourceLine = 1;
            var errors = 0;
            var warnings = 0;
            // Numbers the result sets across the whole run, over all batches and repetitions.
            var globalResultsetIndex = 0;

            // Flushes after every line so output written so far survives a cancellation or an
            // exception.
            void Emit(string text)
            {
                file.WriteLine(text);
                file.Flush();
                display(text + Environment.NewLine);
            }

            void FlushMessages()
            {
                while (messages.TryDequeue(out var message)) Emit(message);
            }

            // Counts by severity: class 16 adds to errors, class 10 adds to warnings, and class 0
            // adds to neither.
            string Report(SqlError error)
            {
                if (error.Class > 10) errors++;
                else if (error.Class > 0) warnings++;
                return SqlMessages.Format(error.Number, error.Class, error.State,
                    error.Procedure, error.LineNumber, sourceLine, error.Message);
            }

            // With FireInfoMessageEventOnUserErrors set, lower-severity errors arrive here instead
            // of as exceptions. They are queued rather than written immediately, and FlushMessages
            // emits them in order.
            void Capture(object? _, SqlInfoMessageEventArgs e)
            {
                foreach (SqlError error in e.Errors) messages.Enqueue(Report(error));
            }

            try
            {
                using var connection = new SqlConnection(connectionString)
                {
                    FireInfoMessageEventOnUserErrors = true
                };
                connection.InfoMessage += Capture;
                // Waiting on OpenAsync lets the cancellation token abort a slow connection
                // attempt.
                connection.OpenAsync(cancel).GetAwaiter().GetResult();

                for (int index = 0; index < batches.Count; index++)
                {
                    Batch batch = batches[index];
                    sourceLine = batch.Line;
                    for (int repeat = 1; repeat <= batch.Repeat; repeat++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        status($"Lote {index + 1}/{batches.Count} · repetición {repeat}/{batch.Repeat}");
                        using var command = connection.CreateCommand();
                        command.CommandText = batch.Text;
                        command.CommandTimeout = timeout;
                        // The registration is disposed at the end of each repetition, so a later
                        // cancel cannot reach a command that has already finished.
                        using var ctRegistration = cancel.Register(() =>
                        {
                            // The connection may have been closed by an error earlier in this
                            // batch's repetitions, by the server, or concurrently on cancel,
                            // in which case Cancel() throws; swallow and move on.
                            try { command.Cancel(); }
                            catch (SqlException) { }
                            catch (ObjectDisposedException) { }
                        });
                        try
                        {
                            using var reader = command.ExecuteReader();
                            FlushMessages();
                            do
                            {
                                FlushMessages();
                                // A zero-column result, such as from an UPDATE, gets no table and
                                // no index; continue jumps to the NextResult check.
                                if (reader.FieldCount == 0) { FlushMessages(); continue; }
                                // Pre-increment makes indexes start at 1 and keeps them unique
                                // across all batches and repetitions.
                                int resultsetIndex = ++globalResultsetIndex;
                                grid?.Invoke(new Agent.GridEvent("start", resultsetIndex,
                                    Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray()));
                                var names = Enumerable.Range(0, reader.FieldCount)
                                    .Select(i => TextTable.Escape(reader.GetName(i))).ToArray();
                                var schema = reader.GetColumnSchema();
                                // Width is the larger of the escaped header length and ColumnSize
                                // (32 when unknown), clamped to 12..80. For example, header "Id"
                                // with ColumnSize 4 gives 12, and an nvarchar(max) column becomes
                                // 80.
                                var sizes = Enumerable.Range(0, reader.FieldCount)
                                    .Select(i => Math.Clamp(Math.Max(names[i].Length,
                                        schema[i].ColumnSize ?? 32), 12, 80)).ToArray();
                                foreach (var line in TextTable.Row(names, sizes)) Emit(line);
                                Emit(string.Join(" ", sizes.Select(width => new string('-', width))));
                                long rowsSeen = 0;
                                try
                                {
                                    while (true)
                                    {
                                        // Checking before each Read lets cancellation stop the run
                                        // between rows.
                                        cancel.ThrowIfCancellationRequested();
                                        if (!reader.Read()) break;
                                        var values = Enumerable.Range(0, reader.FieldCount)
                                            .Select(reader.GetValue).ToArray();
                                        // The grid gets unescaped cell text and null for DBNull,
                                        // whereas the file gets escaped text.
                                        grid?.Invoke(new Agent.GridEvent("row", resultsetIndex, Values: values.Select(v => v is DBNull ? null : TextTable.Cell(v)).ToArray()));
                                        foreach (var line in TextTable.Row(values
                                            .Select(v => TextTable.Escape(TextTable.Cell(v))).ToArray(), sizes)) Emit(line);
                                        rowsSeen++;
                                        FlushMessages();
                                    }
                                }
                                finally
                                {
                                    // Runs on natural EOF (rowsSeen = full count), row-stream error
                                    // (rowsSeen = rows read so far), and cancellation (rowsSeen = rows
                                    // read so far).
                                    grid?.Invoke(new Agent.GridEvent("end", resultsetIndex, RowsAffected: rowsSeen));
                                }
                                // Skipped if reading rows threw, although the end event in the
                                // finally block has already fired.
                                Emit($"({rowsSeen} filas devueltas)");
                                Emit("");
                                FlushMessages();
                            } while (reader.NextResult());
                            FlushMessages();
                            // RecordsAffected is -1 when no statement in the batch changed rows,
                            // and then this line is not printed.
                            if (reader.RecordsAffected >= 0)
                                Emit($"({reader.RecordsAffected} filas afectadas en el lote)");
                        }
                        catch (SqlException error) when (!cancel.IsCancellationRequested &&
                            SqlMessages.CanContinue(connection.State == ConnectionState.Open, error.Number, error.Class))
                        {
                            // The filter reaches here only when the run is not cancelled and
                            // CanContinue accepts the connection state, error number and class;
                            // any other SqlException goes to the outer handlers.
                            FlushMessages();
                            foreach (SqlError item in error.Errors) Emit(Report(item));
                            Emit($"Lote {index + 1}, repetición {repeat}: el servidor interrumpió el comando; se continuará con el siguiente lote o repetición, sin reintentar este comando.");
                        }
                    }
                }
                // The error count includes messages reported through InfoMessage as well as those
                // from caught exceptions.
                Emit(errors > 0
                    ? $"Ejecución finalizada con {errors} mensajes de error SQL y {warnings} advertencias. Consulte la salida."
                    : $"Ejecución completada. Advertencias: {warnings}.");
                return new RunOutcome(errors, warnings);
            }
            catch (Exception) when (cancel.IsCancellationRequested)
            {
                // This filter sits ahead of the SqlException handler, so any failure after
                // cancellation, including the exception raised by command.Cancel, is reported as
                // OperationCanceledException.
                FlushMessages();
                Emit("Ejecución cancelada. La salida parcial se ha conservado.");
                throw new OperationCanceledException(cancel);
            }
            catch (SqlException error)
            {
                // Reports and counts the fatal errors, then rethrows so the caller sees the
                // original exception.
                FlushMessages();
                foreach (SqlError item in error.Errors) Emit(Report(item));
                Emit("No se puede continuar la ejecución. La salida parcial se ha conservado.");
                throw;
            }
            catch (Exception error)
            {
                FlushMessages();
                // Covers non-SQL failures such as the output file already existing with overwrite
                // off.
                Emit("ERROR: " + error.Message);
                throw;
            }
        }
    }
}
