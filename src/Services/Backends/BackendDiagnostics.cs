namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>Bir altyapının kullanılabilirlik sınıfı. <see cref="NotInstalled"/>/<see cref="ConsentMissing"/> ⇒
/// bir sonraki altyapıya/yedeğe sessizce geç; <see cref="Untrusted"/> ⇒ yanlış ölçüm riski, sessizce atla.</summary>
public sealed record BackendAvailability(BackendAvailabilityKind Kind, string? Message = null)
{
    public bool IsAvailable => Kind == BackendAvailabilityKind.Available;
    public static BackendAvailability Ok => new(BackendAvailabilityKind.Available);
    public static BackendAvailability NotInstalled(string? m = null) => new(BackendAvailabilityKind.NotInstalled, m);
    public static BackendAvailability ConsentMissing(string? m = null) => new(BackendAvailabilityKind.ConsentMissing, m);
    public static BackendAvailability Untrusted(string? m = null) => new(BackendAvailabilityKind.Untrusted, m);
    public static BackendAvailability Unreachable(string? m = null) => new(BackendAvailabilityKind.Unreachable, m);
}

/// <summary>Backend adı → kullanılabilir mi. <c>Auto</c> = Ookla → (kullanılamazsa) Cloudflare.
/// Otomatik geçiş mantığı burada toplu; seçim işçiye/UI'a dağıtılmaz.</summary>
public static class BackendSelector
{
    /// <summary>
    /// Only the three exact, case-sensitive names pass through. Null, "auto" or any other value
    /// becomes "Auto".
    /// </summary>
    public static string Normalize(string? setting) =>
        setting is "Ookla" or "Cloudflare" or "LibreSpeed" ? setting : "Auto";

    /// <summary>Ookla kullanılamazsa (denetim başarısız ya da hata fırlatırsa) Cloudflare'e düş.
    /// <paramref name="fellBack"/> true ⇒ Cloudflare seçildi (UI bildirimi için). İptal çağırana iletilir.</summary>
    public static async Task<(ISpeedTestBackend chosen, bool fellBack, BackendAvailability? ooklaAvail)> SelectAsync(
        string? setting, IReadOnlyCollection<ISpeedTestBackend> backends, CancellationToken ct)
    {
        var s = Normalize(setting);
        // An explicit choice is returned without any availability check. Find throws if no backend
        // has that name.
        if (s != "Auto") return (Find(s), false, null);

        var ookla = Find("Ookla");
        BackendAvailability av;
        // Cancellation is rethrown so it never turns into a fallback. Any other exception counts
        // as Unreachable.
        try { av = await ookla.CheckAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { av = BackendAvailability.Unreachable(ex.Message); }
        // Every kind other than Available, ConsentMissing and Untrusted included, selects
        // Cloudflare. The Ookla result is returned as the reason.
        return av.IsAvailable ? (ookla, false, av) : (Find("Cloudflare"), true, av);

        ISpeedTestBackend Find(string name) =>
            backends.FirstOrDefault(b => b.Name == name) ?? throw new InvalidOperationException("Altyapı yok: " + name);
    }
}
