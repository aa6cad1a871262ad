namespace SQLTxtRunner;

public static class SqlMessages
{
    // Class 0 (PRINT and informational output) is the message alone; any other gets a header with
    // the script line: the batch's first line plus the server's line within the batch.
    public static string Format(int number, byte @class, byte state, string? procedure, int lineNumber, int sourceLine, string message) =>
        @class == 0 ? message
            : $"Mens. {number}, Nivel {@class}, Estado {state}{(string.IsNullOrEmpty(procedure) ? "" : ", Procedimiento " + procedure)}, Línea {(lineNumber == 0 ? sourceLine : sourceLine + lineNumber - 1)}{Environment.NewLine}{message}";

    // Severity 20 and above is fatal, and a closed connection can run nothing more.
    public static bool CanContinue(bool connectionOpen, int number, byte @class) => connectionOpen && @class < 20;
}
