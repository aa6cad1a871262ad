namespace SQLTxtRunner.Tests;

public class RunnerTests
{
    private static readonly string NL = Environment.NewLine;

    private static (string Text, RunOutcome? Outcome, Exception? Error) Run(string script, Action<string>? display = null, CancellationToken cancel = default)
    {
        var output = Path.Combine(Portal.Root, Guid.NewGuid() + ".txt");
        try
        {
            var outcome = Runner.Run("Initial Catalog=db" + Guid.NewGuid().ToString("N"), BatchParser.Parse(script), output, false, 30, display ?? (_ => { }), _ => { }, cancel);
            return (File.ReadAllText(output), outcome, null);
        }
        catch (Exception error) { return (File.ReadAllText(output), null, error); }
    }

    [Fact]
    public void WritesTablesMessagesAndCounts()
    {
        // The INSERT of the first batch gives the count line; "GO 2" runs the second batch twice,
        // so the table block appears twice and splitting on it yields three parts.
        var (text, outcome, _) = Run("CREATE TABLE t (id int, name nvarchar(20));\nINSERT INTO t VALUES (1, 'uno'), (2, NULL);\nGO\nSELECT id, name FROM t;\nPRINT 'hecho';\nSELECT COUNT(*) AS total FROM t\nGO 2");
        Assert.Equal(new RunOutcome(0, 0), outcome);
        Assert.StartsWith("(2 filas afectadas en el lote)" + NL, text);
        var table = string.Join(NL, "id" + new string(' ', 31) + "name" + new string(' ', 16), new string('-', 32) + " " + new string('-', 20),
            "1" + new string(' ', 32) + "uno" + new string(' ', 17), "2" + new string(' ', 32) + "NULL" + new string(' ', 16), "(2 filas devueltas)", "", "hecho", "total");
        Assert.Equal(3, text.Split([table], StringSplitOptions.None).Length);
        Assert.EndsWith("(1 filas devueltas)" + NL + NL + "Ejecución completada. Advertencias: 0." + NL, text);
    }

    [Fact]
    public void CountsErrorsGoesOnAfterAnInterruptedCommandAndStopsOnAFatalOne()
    {
        var (text, _, error) = Run("SELECT * FROM missing;\nSELECT 'sigue' AS s\nGO\nRAISERROR('grave', 18, 1);\nSELECT 'omitido' AS s\nGO\nRAISERROR('aviso', 5, 2)\nGO\nRAISERROR('fatal', 20, 1)\nGO\nSELECT 'nunca' AS s");
        Assert.IsType<Microsoft.Data.SqlClient.SqlException>(error);
        Assert.Contains("Mens. 1, Nivel 16, Estado 1, Línea 1" + NL, text);
        Assert.Contains("sigue", text);
        Assert.Contains("Mens. 50000, Nivel 18, Estado 1, Línea 4" + NL + "grave" + NL + "Lote 2, repetición 1: el servidor interrumpió el comando", text);
        Assert.DoesNotContain("omitido", text);
        Assert.Contains("Mens. 50000, Nivel 5, Estado 2, Línea 7" + NL + "aviso", text);
        Assert.EndsWith("Mens. 50000, Nivel 20, Estado 1, Línea 9" + NL + "fatal" + NL + "No se puede continuar la ejecución. La salida parcial se ha conservado." + NL, text);
    }

    [Fact]
    public void CancelsBetweenRowsAndKeepsThePartialOutput()
    {
        using var cancel = new CancellationTokenSource();
        // The display callback cancels once the line for row 1 is shown, so row 2 is never written
        // and the cancel line follows.
        var (text, _, error) = Run("SELECT 1 AS x UNION ALL SELECT 2", line => { if (line.StartsWith("1 ")) cancel.Cancel(); }, cancel.Token);
        Assert.IsType<OperationCanceledException>(error);
        Assert.EndsWith("-" + NL + "1" + new string(' ', 31) + NL + "Ejecución cancelada. La salida parcial se ha conservado." + NL, text);
    }

    [Fact]
    public void RefusesToOverwriteAnExistingTxt()
    {
        // GetTempFileName creates an empty file, so the run must throw IOException and leave it at
        // length 0.
        var output = Path.GetTempFileName();
        Assert.Throws<IOException>(() => Runner.Run("Initial Catalog=db", BatchParser.Parse("SELECT 1"), output, false, 30, _ => { }, _ => { }, default));
        Assert.Equal(0, new FileInfo(output).Length);
    }
}
