namespace SQLTxtRunner;

// The names the portal sends with each job. Utf16 is little-endian, Ansi is Windows-1252.
public enum SqlEncoding { Auto, Utf8, Utf16, Ansi }
