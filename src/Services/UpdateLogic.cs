/*
 * Decides whether to offer an application update. A small JSON manifest is parsed into
 * UpdateManifest, its version is compared with the running assembly's version, and the result is
 * an UpdateInfo whose download links are filtered through a host allow list. ParseManifest output
 * feeds Evaluate, Evaluate's UpdateInfo feeds ShouldNotify, and IsCheckDue decides timing from the
 * same UpdateState (ignored version, snooze, last check). A second group inspects exceptions from
 * a TLS request to tell a certificate name mismatch apart from other certificate failures. All
 * members are static and keep no state of their own.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Text.Json;

namespace NetworkSpeedMonitor.Services
{
    /// <summary>Değerlendirilmiş güncelleme bilgisi.</summary>
    public sealed record UpdateInfo(
        Version Latest,
        Version? MinSupported,
        bool IsMandatory,
        string UrlTr,
        string UrlEn,
        string NotesTr,
        string NotesEn)
    {
        /// <summary>
        /// Returns the Turkish value when tr is true, otherwise the English one; Evaluate has
        /// already passed both URLs through SafeUrl.
        /// </summary>
        public string Url(bool tr) => tr ? UrlTr : UrlEn;
        public string Notes(bool tr) => tr ? NotesTr : NotesEn;
        /// <summary>
        /// ToString(3) prints Major.Minor.Build, e.g. 1.6.0. ShouldNotify compares this text with
        /// the stored snoozed version, so that value must use the same three-part form.
        /// </summary>
        public string VersionText => Latest.ToString(3);        
    }

    /// <summary>Okunan manifest JSON içeriği.</summary>
    public sealed record UpdateManifest(
        Version Latest,
        Version? MinSupported,
        string UrlTr, string UrlEn,
        string NotesTr, string NotesEn);

    public static class UpdateLogic
    {
        // ═════════════════ Sabitler ══════════════
        public static readonly TimeSpan SnoozeDuration = TimeSpan.FromHours(24);

        
        public static readonly TimeSpan StartupMinInterval = TimeSpan.FromHours(1);
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
        public const string BlogUrlTr = "http://blog.fenneria.com/ag-hizi-izleyici/";
        public const string BlogUrlEn = "http://blog.fenneria.com/network-speed-monitor/";

        public const string PortfolioUrl = "https://fenneria.com";

        
        /// <summary>Manifest boyut sınırı (bayt).</summary>
        public const int MaxBodyBytes = 16 * 1024;

        /// <summary>Assembly özniteliklerinden okunan mevcut sürüm.</summary>
        public static Version CurrentVersion()
        {
            // The informational version is tried first because ParseVersion can strip suffixes
            // such as "-preview". The assembly version is the fallback, and 0.0.0 the last resort,
            // so the result is never null.
            var assembly = typeof(UpdateLogic).Assembly;
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                           ?.InformationalVersion;
            var parsed = ParseVersion(info);
            if (parsed != null) {
                return parsed;
            }
            var assemblyVersion = Normalize(assembly.GetName().Version);
            if (assemblyVersion != null) {
                return assemblyVersion;
            }
            return new Version(0, 0, 0);
        }

        /// <summary>Görünen  versiyon</summary>
        public static string CurrentVersionText() => CurrentVersion().ToString(3);

        /// <summary>"v1.6", "1.2.3-preview+abc" gibi metinleri çözer; geçersizse null.</summary>
        public static Version? ParseVersion(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim().TrimStart('v', 'V');
            // Cuts at the first '+', '-' or space, e.g. "1.2.3-preview+abc" becomes "1.2.3".
            // Because cut must be above 0, a string that starts with '-' is left whole and
            // TryParse rejects it.
            int cut = text.IndexOfAny(new[] { '+', '-', ' ' });  // sonek atılır
            if (cut > 0) text = text[..cut];
            // TryParse needs at least major and minor, so a bare "1" yields null.
            return Version.TryParse(text, out var v) ? Normalize(v) : null;
        }

        // Eksik build 0 sayılır, revision atılır: 1.6 → 1.6.0, 1.6.0.5 → 1.6.0
        private static Version? Normalize(Version? v) =>
            v == null ? null : new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

        /// <summary>
        /// İndirme URL'si yalnızca fenneria.com veya alt alan adlarında, http/https ile
        /// ve kullanıcı bilgisi içermeden kabul edilir.
        /// </summary>
        public static bool IsAllowedDownloadUrl(string? url)
        {
            // Empty or whitespace input, or anything over 512 characters, is rejected before any
            // URI parsing.
            if (string.IsNullOrWhiteSpace(url) || url.Length > 512) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;
            var host = u.Host.ToLowerInvariant();
            // The host is lowercased, then it must equal the domain exactly or end with a dot plus
            // the domain. A host that only ends with the domain's letters, with no separating dot,
            // fails.
            return host == "fenneria.com" || host.EndsWith(".fenneria.com", StringComparison.Ordinal);
        }

        /// <summary>
        /// Manifest yalnızca blog.fenneria.com veya fenneria.com adresinden çekilir.
        /// </summary>
        public static bool IsAllowedManifestHost(Uri u) =>
            (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            && string.IsNullOrEmpty(u.UserInfo)
            && (u.Host.Equals("blog.fenneria.com", StringComparison.OrdinalIgnoreCase)
                || u.Host.Equals("fenneria.com", StringComparison.OrdinalIgnoreCase));

        /// <summary>URL izin listesinde değilse blog adresine düşülür.</summary>
        public static string SafeUrl(string? url, bool tr) =>
            IsAllowedDownloadUrl(url) ? url! : (tr ? BlogUrlTr : BlogUrlEn);

        /// <summary>Manifest JSON'unu çözer; geçersizse null.</summary>
        public static UpdateManifest? ParseManifest(string json)
        {
            try
            {
                // MaxDepth 8 limits nesting. Malformed JSON or too deep nesting throws
                // JsonException, which the catch below turns into null.
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                // Only "latest" is required. Every other field may be absent and becomes an empty
                // string, or null for minSupported.
                var latest = ParseVersion(Str(root, "latest"));
                if (latest == null) return null;
                return new UpdateManifest(
                    latest,
                    ParseVersion(Str(root, "minSupported")),
                    Str(root, "downloadUrlTr"), Str(root, "downloadUrlEn"),
                    Clip(Str(root, "notesTr")), Clip(Str(root, "notesEn")));
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// A missing property or a non-string value gives "", so the manifest fields are never
        /// null.
        /// </summary>
        private static string Str(JsonElement r, string name) =>
            r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? "" : "";

        /// <summary>
        /// Truncates the notes to 1000 UTF-16 characters.
        /// </summary>
        private static string Clip(string s) => s.Length <= 1000 ? s : s[..1000];

        /// <summary>
        /// Yeni sürüm varsa güncelleme bilgisini, yoksa null döndürür.
        /// Güvenli olmayan bağlantıda minSupported yok sayılır; zorunlu güncelleme olmaz.
        /// </summary>
        public static UpdateInfo? Evaluate(UpdateManifest m, Version current, bool secureTransport = true)
        {
            // Equal versions also return null. Both sides are normalized, so 1.6 and 1.6.0 compare
            // equal.
            if (m.Latest <= current) return null;        // Zaten güncel
            // Without a secure transport the minimum is dropped, so a manifest that could not be
            // verified cannot make the update mandatory.
            var min = secureTransport ? m.MinSupported : null;
            // Example: with current 1.4.0, minSupported 1.5.0 and latest 1.6.0 the update is
            // mandatory. With current 1.5.0 it is not, because the comparison is strict.
            var mandatory = min is not null && current < min;
            return new UpdateInfo(m.Latest, min, mandatory,
                SafeUrl(m.UrlTr, true), SafeUrl(m.UrlEn, false), m.NotesTr, m.NotesEn);
        }

        /// <summary>Zorunlu güncelleme her zaman bildirilir; yok sayılan veya ertelenen sürüm bildirilmez.</summary>
        public static bool ShouldNotify(UpdateInfo info, UpdateState st, DateTime nowUtc)
        {
            // A mandatory update skips both the ignore and the snooze checks below.
            if (info.IsMandatory) return true;
            var ignored = ParseVersion(st.LastIgnoredVersion);
            // Ignoring 1.6.0 also hides 1.5.x and 1.6.0, while 1.7.0 is shown again.
            if (ignored != null && info.Latest <= ignored) return false;
            // A snooze only applies to the exact version text and only until its end time. A newer
            // release, or the snooze expiring, brings the notice back.
            if (st.SnoozedVersion == info.VersionText
                && st.SnoozeUntilUtc is { } until && nowUtc < until) return false;
            return true;
        }

        /// <summary>Son kontrolden bu yana yeterli süre geçti mi?</summary>
        public static bool IsCheckDue(UpdateState st, DateTime nowUtc, TimeSpan minInterval)
        {
            var last = st.LastCheckUtc;
            // A stored time later than now, as after the clock was moved back, counts as due so
            // that checks never stall.
            if (last == null || last.Value > nowUtc) return true;   // yok / saat geriye
            // Example: with a 6-hour interval and the last check at 10:00, 15:59 gives false and
            // 16:00 gives true.
            return nowUtc - last.Value >= minInterval;
        }

        // ═════════════ Sertifika teşhisi ═════════════

        /// <summary>
        /// Hata yalnızca sertifika adı uyuşmazlığı mı?
        /// </summary>
        public static bool IsNameMismatchOnly(SslPolicyErrors errors) =>
            errors == SslPolicyErrors.RemoteCertificateNameMismatch;

        /// <summary>
        /// Sertifika hatasının yalnızca ad uyuşmazlığından kaynaklanıp kaynaklanmadığını belirler.
        /// <param name="ex">Yakalanan istisna</param>
        /// <param name="captured">handler'ların policyErrors yakaladığı (varsa); null → mesajlara bak</param>
        /// </summary>
        public static bool IsCertificateNameMismatch(Exception ex, SslPolicyErrors? captured)
        {
            // Failures that are not certificate errors never count as a name mismatch.
            if (!IsCertificateError(ex)) return false;
            // A captured value other than None decides the result. Exact equality means combined
            // flags, such as name mismatch together with chain errors, return false.
            if (captured is { } c and not SslPolicyErrors.None)
                return IsNameMismatchOnly(c);
            // captured yoksa: mesajlara bakılır; yalnızca ad uyuşmazlığı varsa true.
            for (Exception? e = ex; e is not null; e = e.InnerException)
            {
                // The first message in the chain that names the mismatch flag decides the result.
                // It is true only if that same message names neither of the other two flags.
                var m = e.Message ?? "";
                if (m.Contains("RemoteCertificateNameMismatch", StringComparison.Ordinal))
                    return !m.Contains("RemoteCertificateChainErrors", StringComparison.Ordinal)
                        && !m.Contains("RemoteCertificateNotAvailable", StringComparison.Ordinal);
            }
            // Reached when no message in the chain mentions the mismatch flag.
            return false;
        }

        public static bool IsCertificateError(Exception ex)
        {
            for (Exception? e = ex; e is not null; e = e.InnerException)
            {
                // Walks the whole inner-exception chain, because the handshake's
                // AuthenticationException is usually wrapped by the HTTP layer.
                if (e is AuthenticationException) return true;
                // Covers WebException statuses for a failed secure channel or an untrusted
                // certificate.
                if (e is System.Net.WebException { Status: System.Net.WebExceptionStatus.SecureChannelFailure or System.Net.WebExceptionStatus.TrustFailure })
                    return true;
            }
            return false;
        }
    }
}
