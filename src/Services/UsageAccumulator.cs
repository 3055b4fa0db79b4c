namespace NetworkSpeedMonitor.Services;

public readonly record struct UsageDelta(DateOnly Date, string Network, long BytesIn, long BytesOut);
public readonly record struct UsageDailyRow(DateOnly Date, string Network, long BytesIn, long BytesOut)
{
    public long Total => BytesIn + BytesOut;
}

/// <summary>
/// Gunluk kova anahtarindaki ag adini normallestiriyor: bos ise "", en fazla 128 karakter.
/// </summary>
public static class UsageKeys
{
    public static string NormalizeNetwork(string? n)
    {
        // Null or whitespace names all share the "" bucket. Names longer than 128 characters are
        // cut, so names that differ only after that share a bucket.
        if (string.IsNullOrWhiteSpace(n)) return "";
        return n.Length <= 128 ? n : n[..128];
    }
}
