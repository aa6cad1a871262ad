namespace SQLTxtRunner;

// Line is the script's 1-based line where the batch starts; Repeat how many times it runs (GO n).
public sealed record Batch(string Text, int Line, int Repeat);
