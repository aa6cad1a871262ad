namespace SQLTxtRunner.Agent;

// One event of a result set's grid, sent to the portal as JSON: "start" with its Columns, "row" with
// its Values (null for SQL NULL), "end" with the rows seen, or "warning" with a Message.
public sealed record GridEvent(string type, int id, string[]? Columns = null, string?[]? Values = null, long? RowsAffected = null, string? Message = null);
