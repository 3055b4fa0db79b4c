/*
 * Checks that a file has a valid Authenticode signature and that its signing certificate names an
 * expected organization. Verify calls WinVerifyTrust with revocation checked over the whole chain.
 * If revocation status cannot be obtained, it retries once without revocation, then reads the
 * signer certificate from the file and compares its subject Organization case-insensitively.
 * WinTrust owns the unmanaged buffers and pairs every verify call with a close call on the same
 * data. Every failure path reports "not legitimate" with no signer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace NetworkSpeedMonitor.Services;

public static class AuthenticodeVerifier
{
    /// <summary>
    /// Passed to WinVerifyTrust as the action id, which selects the generic verify policy.
    /// </summary>
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    /// <summary>
    /// The verify action leaves trust state in hWVTStateData; this close action releases it, so the
    /// two are always used as a pair.
    /// </summary>
    private const uint WTD_STATEACTION_CLOSE = 2;
    /// <summary>
    /// Compared case-insensitively with the subject Organization of the signing certificate.
    /// </summary>
    private const string OoklaOrganization = "Ookla, LLC";

    // İptal durumu denetlenemediğinde (ör. çevrimdışı) iptal denetimsiz yeniden denenir.
    private const uint CERT_E_REVOCATION_FAILURE = 0x800B010E;
    private const uint CRYPT_E_REVOCATION_OFFLINE = 0x80092013;

    /// <summary>
    /// Sequential layout matches the native field order, because the struct is copied field by
    /// field into unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// LPStruct passes the Guid by pointer; the int result is an HRESULT-style code, where 0 means
    /// the trust check passed.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

    // Geçerli imza ve imzacı sertifikasının Organization alanı "Ookla, LLC" ise meşru.
    public static (bool Legitimate, string? Signer) Verify(string filePath)
    {
        try
        {
            // A missing or blank path returns before any native call.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return (false, null);
            int hr = WinTrust(filePath, WTD_REVOKE_WHOLECHAIN);
            // One code is compared in signed form and the other in unsigned form; both compare the
            // same 32 bits.
            if (hr == unchecked((int)CRYPT_E_REVOCATION_OFFLINE) || (uint)hr == CERT_E_REVOCATION_FAILURE)
            {
                Serilog.Log.Warning("Authenticode iptal denetimi yapılamadı (çevrimdışı olabilir); iptal denetimsiz yeniden deneniyor: {Path}", filePath);
                // Only these two results lead to the retry; any other failure, such as a revoked
                // certificate, stays failed.
                hr = WinTrust(filePath, WTD_REVOKE_NONE);
            }
            if (hr != 0) return (false, null);
            // Reached only when hr is 0; if the signer cannot be read, the organization is null
            // and the result is false.
            var (signer, org) = GetSigner(filePath);
            // The signer name is returned even when the organization does not match.
            return (string.Equals(org, OoklaOrganization, StringComparison.OrdinalIgnoreCase), signer);
        }
        catch { return (false, null); }
    }

    private static int WinTrust(string filePath, uint revocation)
    {
        IntPtr pFile = IntPtr.Zero, pData = IntPtr.Zero;
        bool opened = false;
        var action = WintrustActionGenericVerifyV2;
        try
        {
            // WINTRUST_DATA points to this buffer, so pFile must stay allocated until the close
            // call.
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath };
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = revocation,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            Marshal.StructureToPtr(data, pData, false);
            // A null window handle together with WTD_UI_NONE means no dialog is shown.
            int hr = WinVerifyTrust(IntPtr.Zero, action, pData);
            // Set only after the call returns, so every verify that reached the native side is
            // followed by a close.
            opened = true;
            data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
            return hr;
        }
        catch { return -1; }
        finally
        {
            try
            {
                if (opened && pData != IntPtr.Zero)
                {
                    // Read back from unmanaged memory to pick up the state handle the verify call
                    // wrote before switching the action to close.
                    var c = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
                    c.dwStateAction = WTD_STATEACTION_CLOSE;
                    Marshal.StructureToPtr(c, pData, false);
                    WinVerifyTrust(IntPtr.Zero, action, pData);
                }
            }
            catch { }
            // Freed only after the close call, which still reads both buffers.
            if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            if (pFile != IntPtr.Zero) Marshal.FreeHGlobal(pFile);
        }
    }

    // X500DistinguishedName'den Organization (2.5.4.10). Bulunamazsa null.
    public static string? OrganizationOf(X500DistinguishedName name)
    {
        try
        {
            // The first Organization met in this order is returned. A multi-valued RDN (joined
            // with " + ") makes the whole result null.
            foreach (var rdn in name.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n'))
                if (rdn.Trim().StartsWith("O=", StringComparison.Ordinal))
                    return rdn.Contains(" + ") ? null : rdn.Trim().Substring(2).Trim('"');
        }
        catch { }
        return null;
    }

    // İmzacının SimpleName'i ve SUBJECT Organization alanı; okunamazsa (null, null).
    private static (string? Signer, string? Org) GetSigner(string filePath)
    {
        try
        {
            // Reads the certificate embedded in the file's signature; an unsigned file throws here
            // and yields (null, null).
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // Uses the subject's simple name, not the issuer's, together with the subject
            // Organization.
            return (cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false), OrganizationOf(cert.SubjectName));
        }
        catch { return (null, null); }
    }
}
