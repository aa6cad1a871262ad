namespace SQLTxtRunner.Agent;

// The connection profile that the window edits and ProfileStore keeps. Windows means integrated
// security; Trust, trusting the server certificate.
public sealed record Profile(string Portal, string Token, string Server, string Database, bool Windows, string User, string Password, bool Trust);
