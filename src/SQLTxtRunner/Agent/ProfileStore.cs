/*
 * Stores the agent profile as JSON, encrypted with DPAPI for the current Windows user, under local
 * application data. Folder is also the root of the results directory used by AgentWorker.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SQLTxtRunner.Agent;

public static class ProfileStore
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SQLTxtRunnerAgent");
    public static void Save(Profile value)
    {
        Directory.CreateDirectory(Folder);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), null, DataProtectionScope.CurrentUser);
        // Writes a temporary file first and then replaces the target, so an interrupted write
        // leaves the previous profile.bin intact.
        var path = Path.Combine(Folder, "profile.bin"); File.WriteAllBytes(path + ".tmp", data); File.Move(path + ".tmp", path, true);
    }
    public static Profile? Load()
    {
        var path = Path.Combine(Folder, "profile.bin");
        // Returns null when no profile exists. DPAPI data saved under another user cannot be
        // decrypted here.
        return File.Exists(path) ? JsonSerializer.Deserialize<Profile>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : null;
    }
}
