using System.Security.Cryptography;
using System.Text;

namespace Jalmera.Services.Kira;

/// <summary>
/// Small secret files under <c>Secrets/</c> (the session's refresh token, a pending access
/// request), protected with Windows DPAPI for the current user.
/// </summary>
public static class KiraProtected
{
    /// <summary>
    /// Null when the file is absent. A file this user cannot decrypt (copied from another
    /// account, or damaged) is bad data, never a CryptographicException.
    /// </summary>
    public static string? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException e) { throw new InvalidDataException(Path.GetFileName(path), e); }
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
    }
}
