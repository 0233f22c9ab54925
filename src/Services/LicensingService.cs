using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Mrdp.Services;

/// <summary>
/// The cached entitlement, usable at once and offline; a background revalidation with the
/// licence server confirms it, renews it, or withdraws it.
/// </summary>
public class LicensingService
{
    /// <summary>
    /// The licence server's address is not known to this build; the reserved .invalid domain
    /// never resolves, so revalidation fails as a network failure and keeps the cache.
    /// </summary>
    private const string ValidationUrl = "https://licensing.rdp-engine.invalid/v1/validate";

    private readonly string _path;
    private readonly HttpClient _http;
    private Entitlement? _entitlement;

    public LicensingService(string? folder = null, HttpClient? http = null)
    {
        _path = Path.Combine(folder ?? ConfigStore.DefaultFolder, "licence.json");
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public bool IsLicensed => _entitlement is { } e && e.ExpiresUtc > DateTime.UtcNow;

    public void Load()
    {
        try
        {
            var cached = JsonSerializer.Deserialize<Entitlement>(File.ReadAllText(_path));
            _entitlement = string.IsNullOrWhiteSpace(cached?.Key) ? null : cached;
        }
        // No file, or one that can't be read, means no entitlement.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _entitlement = null;
        }
    }

    /// <summary>Never throws: App discards the task.</summary>
    public async Task RevalidateAsync()
    {
        var cached = _entitlement;
        if (cached == null) return;
        try
        {
            using var response = await _http.PostAsJsonAsync(ValidationUrl, new { key = cached.Key });
            // A server error is no answer about the key, so the cache stays.
            if (!response.IsSuccessStatusCode) return;
            var answer = await response.Content.ReadFromJsonAsync<ValidationAnswer>();
            if (answer == null) return;
            if (answer.Valid)
            {
                _entitlement = cached with { Licensee = answer.Licensee ?? cached.Licensee, ExpiresUtc = answer.ExpiresUtc };
                File.WriteAllText(_path, JsonSerializer.Serialize(_entitlement));
            }
            else
            {
                _entitlement = null;
                File.Delete(_path);
            }
        }
        // Offline, unreachable or unreadable: the cached entitlement stays usable.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    private sealed record Entitlement(string Key, string Licensee, DateTime ExpiresUtc);

    private sealed record ValidationAnswer(bool Valid, string? Licensee, DateTime ExpiresUtc);
}
