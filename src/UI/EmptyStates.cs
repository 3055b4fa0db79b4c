namespace NetworkSpeedMonitor.UI;

/// <summary>Boş hallerin kuralları.</summary>
public static class EmptyStates
{
    /// <summary>Hiç başarılı test yoksa grafik yerine "ilk testi başlat" kartı gösterilir.</summary>
    public static bool ShowFirstTestCard(int successfulTests) => successfulTests <= 0;

    /// <summary>Liste boşsa tablo yerine açıklayıcı mesaj gösterilir.</summary>
    public static bool ShowEmptyMessage(int rows) => rows <= 0;
}
