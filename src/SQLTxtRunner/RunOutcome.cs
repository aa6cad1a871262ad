/*
 * Holds the error and warning counts that Runner.Run returns.
 */
namespace SQLTxtRunner;

public sealed record RunOutcome(int Errors, int Warnings);
