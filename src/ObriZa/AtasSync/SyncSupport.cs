/*
 * Provides two small per-user stores: an append-only diagnostic log and an encrypted secret store
 * keyed by origin and email. Both default to folders under the local application data directory.
 * The secret store reuses the spool's atomic write and its SHA-256 hash for file names.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObriZa.AtasSync;

/// <summary>
/// The diagnostic log: one line a code, with the UTC time and optional http= and count=. It never
/// holds credentials, account IDs or response bodies.
/// </summary>
public sealed class SyncDiagnostics {
    /// <summary>
    /// Static, so all instances in one process share a single lock around appends.
    /// </summary>
    private static readonly object WriteGate = new object();
    public static string DefaultDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "AtasSyncDiagnostics"); }
    }
    public string FilePath { get; private set; }

    public SyncDiagnostics(string directory) { FilePath = Path.Combine(directory, "obriza-atas-sync.log"); }

    /// <summary>
    /// Returns false instead of throwing on any failure, so a log problem never breaks the caller.
    /// </summary>
    public bool Write(string code, int? httpStatus, int? count) {
        try {
            // A line reads as the UTC time, then for example "SYNC_SPOOL_FULL http=503 count=2",
            // with each optional part left out when null.
            var line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + code +
                (httpStatus == null ? "" : " http=" + httpStatus.Value.ToString(CultureInfo.InvariantCulture)) +
                (count == null ? "" : " count=" + count.Value.ToString(CultureInfo.InvariantCulture)) + Environment.NewLine;
            lock (WriteGate) {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, line, Encoding.UTF8);
            }
            return true;
        } catch { return false; }
    }
}

/// <summary>
/// Saved API secrets, one file an origin and email profile, encrypted with ProtectedData for the
/// current user and written atomically.
/// </summary>
public sealed class SyncCredentialStore {
    private readonly string directory;

    public SyncCredentialStore(string directory) {
        // A null directory selects the default folder.
        this.directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "AtasSyncCredentials");
    }

    public void Save(string origin, string email, string secret) {
        Directory.CreateDirectory(directory);
        // The entropy binds the ciphertext to origin and email, so a file copied under another
        // profile's name fails to decrypt.
        SyncSpool.AtomicWrite(PathOf(origin, email), ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy(origin, email), DataProtectionScope.CurrentUser));
    }

    public string Load(string origin, string email) {
        var path = PathOf(origin, email);
        // A missing file gives an empty string, while a file that cannot be decrypted throws from
        // Unprotect.
        return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(origin, email), DataProtectionScope.CurrentUser)) : "";
    }

    /// <summary>
    /// File.Delete ignores a missing file. The directory check avoids the error for a missing
    /// folder.
    /// </summary>
    public void Forget(string origin, string email) { if (Directory.Exists(directory)) File.Delete(PathOf(origin, email)); }

    private static byte[] Entropy(string origin, string email) { return Encoding.UTF8.GetBytes("obriza-atas-credential-v1\n" + origin + "\n" + email); }
    /// <summary>
    /// The name is the hash of the entropy text, so neither the origin nor the email appears in the
    /// file name.
    /// </summary>
    private string PathOf(string origin, string email) { return Path.Combine(directory, SyncSpool.Hash(Entropy(origin, email)) + ".secret"); }
}
