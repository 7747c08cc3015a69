using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TechKit.App.EvidenceReview;

/// <summary>
/// Keeps the AI Evidence Review key for the current Windows user, protected with DPAPI, in
/// %LOCALAPPDATA%\TechKit\evidence-review.credential (the file the uninstaller removes).
/// </summary>
internal sealed class EvidenceReviewCredentialStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit", "evidence-review.credential");

    private sealed record StoredCredential(EvidenceReviewProvider Provider, string WorkspaceId, string ProtectedKey);

    /// <summary>
    /// Returns null when no key is saved. A saved key this account cannot read raises
    /// InvalidOperationException with a message for the user.
    /// </summary>
    public EvidenceReviewCredential? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(FilePath))
                ?? throw new JsonException();
            var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored.ProtectedKey), null, DataProtectionScope.CurrentUser));
            return new EvidenceReviewCredential(stored.Provider, key, stored.WorkspaceId ?? "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or FormatException or ArgumentNullException or CryptographicException)
        {
            throw new InvalidOperationException("The saved AI Evidence Review key could not be read for this Windows account. Remove it and save the key again.");
        }
    }

    public void Save(EvidenceReviewProvider provider, string apiKey, string workspaceId)
    {
        apiKey = apiKey.Trim();
        if (apiKey.Length == 0) throw new InvalidOperationException("Enter an API key to save.");
        // The workspace ID is sent only to Claude, so none is kept for OpenAI.
        workspaceId = provider == EvidenceReviewProvider.Claude ? workspaceId.Trim() : "";
        var protectedKey = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser));
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new StoredCredential(provider, workspaceId, protectedKey)));
    }

    public void Remove()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
