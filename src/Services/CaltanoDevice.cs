/*
 * Keeps this user's device state in an application-data folder: an X25519 private key and the
 * account code, both encrypted with DPAPI current-user scope, plus a plain-text random device id.
 * The key and id are created on first request and reused afterwards, and PublicKeyBase64 derives
 * from PrivateKeyBase64, so both refer to the same stored key. ClearAccount removes only the
 * account file, while WipeAll deletes the whole folder, so the next calls create a new key and id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace WelneTor.Services;

public static class CaltanoDevice
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WELNETOR");
    private static readonly string PrivPath = Path.Combine(Dir, "wg_private.bin");
    private static readonly string IdPath = Path.Combine(Dir, "device_id.txt");
    private static readonly string AcctPath = Path.Combine(Dir, "account.dat");

    public static string PrivateKeyBase64()
    {
        Directory.CreateDirectory(Dir);
        if (File.Exists(PrivPath))
        {
            try
            {
                byte[] blob = File.ReadAllBytes(PrivPath);
                byte[] raw = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(raw);
            }
            catch { /* corrupt → regenerate */ }
        }
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        byte[] rawout = priv.GetEncoded();
        File.WriteAllBytes(PrivPath, ProtectedData.Protect(rawout, null, DataProtectionScope.CurrentUser));
        return Convert.ToBase64String(rawout);
    }

    public static string PublicKeyBase64()
    {
        // Reads the 32-byte raw key starting at offset 0 of the decoded private key.
        var priv = new X25519PrivateKeyParameters(Convert.FromBase64String(PrivateKeyBase64()), 0);
        return Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded());
    }

    public static string DeviceId()
    {
        Directory.CreateDirectory(Dir);
        // Trim drops stray whitespace or line breaks if the file was edited.
        if (File.Exists(IdPath)) return File.ReadAllText(IdPath).Trim();
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllText(IdPath, id);
        return id;
    }

    public static void SaveAccount(string code)
    {
        Directory.CreateDirectory(Dir);
        // The code is stored normalized, so LoadAccount sees the same 16-character form that
        // ValidateAsync checks.
        byte[] bytes = Encoding.UTF8.GetBytes(CaltanoApi.Normalize(code));
        File.WriteAllBytes(AcctPath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    public static string? LoadAccount()
    {
        if (!File.Exists(AcctPath)) return null;
        try
        {
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(AcctPath), null, DataProtectionScope.CurrentUser);
            string s = Encoding.UTF8.GetString(raw);
            // Anything other than 16 characters, or a decryption failure, is treated as no saved
            // account.
            return s.Length == 16 ? s : null;
        }
        catch { return null; }
    }

    public static void ClearAccount()
    {
        try { if (File.Exists(AcctPath)) File.Delete(AcctPath); } catch { /* best effort */ }
    }

    public static void WipeAll()
    {
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true); } catch { /* best effort */ }
    }
}
