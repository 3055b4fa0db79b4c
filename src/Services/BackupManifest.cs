using System.Text.Json.Serialization;

namespace NetworkSpeedMonitor.Services;

// Yedek manifesti: yedeğin hangi uygulamaya, sürüme ve şemaya ait olduğu ve içerdiği dosyalar.
public sealed class BackupManifest
{
    public string App { get; set; } = "NetworkSpeedMonitor";

    // Yedek gövdesinin biçim sürümü.
    public int FormatVersion { get; set; } = 1;

    // Yedeğin üretildiği veritabanı şema sürümü.
    public int SchemaVersion { get; set; }

    public string AppVersion { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<string> Files { get; set; } = new();
}
