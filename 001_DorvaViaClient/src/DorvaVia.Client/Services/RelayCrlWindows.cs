using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace DorvaVia.Client.Services;

/// <summary>
/// The Windows CryptoAPI's own revocation machinery, driven by CRLs fetched by the
/// application. It checks CRLs against their issuers and builds and verifies the relay's
/// chain using the platform CryptoAPI.
/// </summary>
internal static class RelayCrlWindows
{
    /// <summary>
    /// The marshaller creates these handles through the private constructor. A zero or -1 handle is
    /// invalid and is never released.
    /// </summary>
    internal sealed class StoreHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private StoreHandle() : base(true) { }
        protected override bool ReleaseHandle() => CertCloseStore(handle, 0);
    }

    internal sealed class CrlHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private CrlHandle() : base(true) { }
        protected override bool ReleaseHandle() => CertFreeCRLContext(handle);
    }

    private sealed class ChainHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private ChainHandle() : base(true) { }
        /// <summary>
        /// CertFreeCertificateChain returns nothing, so release always reports success.
        /// </summary>
        protected override bool ReleaseHandle() { CertFreeCertificateChain(handle); return true; }
    }

    // CERT_CHAIN_PARA, through its only non-trivial member.
    [StructLayout(LayoutKind.Sequential)]
    private struct ChainParameters
    {
        /// <summary>
        /// The field order must match the native layout. Size tells the API which struct version it
        /// is given.
        /// </summary>
        public uint Size;
        public UsageMatch Usage;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct UsageMatch
    {
        /// <summary>
        /// Type stays 0. With a single identifier, AND and OR matching give the same result.
        /// </summary>
        public uint Type;
        public UsageIdentifiers Identifiers;
    }
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct UsageIdentifiers
    {
        public uint Count;
        public byte** Oids;
    }

    // CERT_CHAIN_POLICY_PARA and _STATUS.
    [StructLayout(LayoutKind.Sequential)]
    private struct PolicyParameters
    {
        public uint Size;
        public uint Flags;
        public unsafe SslPolicy* Extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PolicyStatus
    {
        public uint Size;
        public uint Error;
        public int ChainIndex;
        public int ElementIndex;
        public nint Extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct SslPolicy
    {
        public uint Size;
        public uint AuthenticationType;
        public uint Checks;
        public char* ServerName;
    }

    private const uint AsnEncoding = 1;
    /// <summary>
    /// A CRL replaces a stored one only if it is newer.
    /// </summary>
    private const uint AddNewer = 6;
    /// <summary>
    /// A certificate already in the store is kept as it is.
    /// </summary>
    private const uint AddUseExisting = 2;

    /// <summary>
    /// These are the cache-only URL retrieval, exclude-root and cache-only revocation chain flags.
    /// They keep chain building from reaching the network.
    /// </summary>
    private const uint CacheOnlyUrlRetrieval = 0x4;
    private const uint RevocationCheckChainExcludeRoot = 0x40000000;
    private const uint RevocationCheckCacheOnly = 0x80000000;

    /// <summary>
    /// The API takes OIDs as null-terminated ANSI strings, hence the trailing NUL.
    /// </summary>
    private static readonly byte[] ServerAuthOid = System.Text.Encoding.ASCII.GetBytes("1.3.6.1.5.5.7.3.1\0");

    [DllImport("crypt32.dll")]
    private static extern StoreHandle CertOpenStore(nint provider, uint encoding, nint cryptProvider, uint flags, nint parameter);

    [DllImport("crypt32.dll")]
    private static extern bool CertCloseStore(nint store, uint flags);

    [DllImport("crypt32.dll")]
    private static extern CrlHandle CertCreateCRLContext(uint encoding, byte[] der, uint length);

    [DllImport("crypt32.dll")]
    private static extern bool CertFreeCRLContext(nint crl);

    /// <summary>
    /// Verifies the CRL's signature against the CA certificate's key.
    /// </summary>
    [DllImport("crypt32.dll")]
    private static extern bool CryptVerifyCertificateSignatureEx(
        nint provider, uint encoding,
        uint subjectType, CrlHandle subject,
        uint issuerType, nint issuer,
        uint flags, nint reserved);

    [DllImport("crypt32.dll")]
    private static extern bool CertIsValidCRLForCertificate(nint cert, CrlHandle crl, uint flags, nint reserved);

    [DllImport("crypt32.dll")]
    private static extern bool CertFindCertificateInCRL(
        nint cert, CrlHandle crl, uint flags, nint reserved, out nint entry);

    [DllImport("crypt32.dll")]
    private static extern bool CertAddCertificateContextToStore(StoreHandle store, nint cert, uint disposition, nint context);

    [DllImport("crypt32.dll")]
    private static extern bool CertAddCRLContextToStore(StoreHandle store, CrlHandle crl, uint disposition, nint context);

    [DllImport("crypt32.dll")]
    private static extern bool CertGetCertificateChain(
        nint engine, nint cert, nint time, StoreHandle additionalStore,
        ref ChainParameters parameters, uint flags, nint reserved, out ChainHandle chain);

    [DllImport("crypt32.dll")]
    private static extern void CertFreeCertificateChain(nint chain);

    [DllImport("crypt32.dll")]
    private static extern bool CertVerifyCertificateChainPolicy(
        nint policy, ChainHandle chain, ref PolicyParameters parameters, ref PolicyStatus status);

    // CERT_STORE_PROV_MEMORY.
    internal static StoreHandle MemoryStore() =>
        CertOpenStore(2, 0, 0, 0, 0)!;

    // X509_ASN_ENCODING.
    internal static unsafe CrlHandle? Decode(byte[] der) =>
        CertCreateCRLContext(AsnEncoding, der, (uint)der.Length)!;

    /// <summary>
    /// Whether this CRL is a CRL for this certificate at all. A CRL that does not name
    /// the subject's issuer says nothing about it, whatever it contains.
    /// </summary>
    internal static bool ApplicableTo(CrlHandle crl, X509Certificate2 subject)
    {
        // CertIsValidCRLForCertificate tests applicability without reading any entry.
        bool valid = CertIsValidCRLForCertificate(subject.Handle, crl, 0, 0);
        // This keeps the certificate and its context alive until the native call returns. Without
        // it, finalization could free the handle mid-call.
        GC.KeepAlive(subject);
        return valid;
    }

    /// <summary>
    /// Whether this CRL is this certificate's: applicable to it, issued by a CA whose key
    /// usages, where present, allow signing CRLs, and signed with that CA's key.
    /// </summary>
    internal static unsafe bool Applies(CrlHandle crl, X509Certificate2 subject, X509Certificate2 issuer)
    {
        if (!ApplicableTo(crl, subject))
            return false;
        // This is the key usage extension. When it is absent, the issuer's usages are not
        // restricted.
        if (issuer.Extensions["2.5.29.15"] is X509KeyUsageExtension usage &&
            (usage.KeyUsages & X509KeyUsageFlags.CrlSign) == 0)
            return false;
        // The CRL's signature is verified against the issuer's key.
        bool ok = CryptVerifyCertificateSignatureEx(
            0, AsnEncoding, CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL, crl,
            CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT, issuer.Handle, 0, 0);
        GC.KeepAlive(issuer);
        return ok;
    }

    /// <summary>True if the CRL names this certificate among its revoked entries.</summary>
    internal static bool? Contains(CrlHandle crl, X509Certificate2 subject)
    {
        // The result is null when the lookup itself fails, false when the certificate is not
        // listed, and true when an entry is found.
        bool found = CertFindCertificateInCRL(subject.Handle, crl, 0, 0, out nint entry);
        GC.KeepAlive(subject);
        if (!found)
            return null;
        return entry != 0;
    }

    internal static bool AddCertificate(StoreHandle store, X509Certificate2 cert)
    {
        bool ok = CertAddCertificateContextToStore(store, cert.Handle, AddUseExisting, 0);
        GC.KeepAlive(cert);
        return ok;
    }

    internal static bool AddCrl(StoreHandle store, CrlHandle crl) =>
        CertAddCRLContextToStore(store, crl, AddNewer, 0);

    /// <summary>
    /// Builds the relay's chain with the CryptoAPI's own revocation checking, against the
    /// CRLs already cached or in the supplied store. Nothing here fetches anything.
    /// </summary>
    internal static unsafe DorvaVia.Core.Transport.CachedRelayRevocationStatus CheckServer(
        X509Certificate2 cert, StoreHandle store)
    {
        // Both buffers stay pinned only inside this block. The structs below hold raw pointers
        // into them, so every native call must stay within it. A pinned string gives a
        // NUL-terminated char*.
        fixed (byte* oid = ServerAuthOid)
        fixed (char* server = DorvaVia.Core.Transport.WebSocketConnection.RelayHost)
        {
            // A one-element pointer array, so that &oids has the byte** shape the API expects.
            byte* oids = oid;
            var parameters = new ChainParameters
            {
                Size = (uint)sizeof(ChainParameters),
                Usage = new UsageMatch
                {
                    Identifiers = new UsageIdentifiers { Count = 1, Oids = &oids },
                },
            };

            bool built = CertGetCertificateChain(
                0, cert.Handle, 0, store, ref parameters,
                CacheOnlyUrlRetrieval | RevocationCheckChainExcludeRoot | RevocationCheckCacheOnly,
                0, out ChainHandle chain);
            GC.KeepAlive(cert);

            using (chain)
            {
                if (!built || chain.IsInvalid)
                    return DorvaVia.Core.Transport.CachedRelayRevocationStatus.Unknown;

                // CERT_CHAIN_CONTEXT begins with a 4-byte cbSize followed by TrustStatus. Offset 4
                // is therefore dwErrorStatus.
                int flags = Marshal.ReadInt32(chain.DangerousGetHandle(), 4);
                // CERT_TRUST_IS_OFFLINE_REVOCATION and CERT_TRUST_REVOCATION_STATUS_UNKNOWN
                // leave the answer open; any other chain error counts against the relay.
                const int LocalOnlyRevocationNotes =
                    0x01000000 | 0x00000040;
                // Any bit besides the two notes counts as Revoked, not only actual revocation. For
                // example, 0x40 alone gives Unknown, but 0x40 | 0x4 gives Revoked.
                if ((flags & ~LocalOnlyRevocationNotes) != 0)
                    return DorvaVia.Core.Transport.CachedRelayRevocationStatus.Revoked;
                // Only the offline or unknown-revocation notes can remain here.
                if (flags != 0)
                    return DorvaVia.Core.Transport.CachedRelayRevocationStatus.Unknown;

                // AuthenticationType 2 is a server check. Checks stays 0, so no error is ignored.
                // The policy also matches the relay host name.
                var ssl = new SslPolicy
                {
                    Size = (uint)sizeof(SslPolicy),
                    AuthenticationType = 2,
                    ServerName = server,
                };
                var policyParameters = new PolicyParameters
                {
                    Size = (uint)sizeof(PolicyParameters),
                    Extra = &ssl,
                };
                var status = new PolicyStatus { Size = (uint)sizeof(PolicyStatus) };

                // False means the policy call itself failed, not that the chain failed the policy.
                if (!CertVerifyCertificateChainPolicy(
                        4 /* CERT_CHAIN_POLICY_SSL */, chain, ref policyParameters, ref status))
                {
                    return DorvaVia.Core.Transport.CachedRelayRevocationStatus.Unknown;
                }
                // Any policy error, including a host name mismatch, is reported as Revoked.
                return status.Error == 0
                    ? DorvaVia.Core.Transport.CachedRelayRevocationStatus.Current
                    : DorvaVia.Core.Transport.CachedRelayRevocationStatus.Revoked;
            }
        }
    }

    // CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL as a subject type.
    private const uint CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL = 3;
    // CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT as an issuer type.
    private const uint CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT = 2;
}
