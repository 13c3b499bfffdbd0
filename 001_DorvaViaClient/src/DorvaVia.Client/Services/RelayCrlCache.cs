/*
 * Keeps a process-wide, lock-guarded cache of certificate revocation lists keyed by their
 * distribution point URI, and uses it to judge a relay server's certificate chain. GetSources and
 * SourcesFor read CRL distribution point URIs from each chain element except the last. TryRemember
 * parses a fetched CRL, pairs it with a subject and issuer from the supplied chain, checks its
 * fields and number ordering, then stores it. TryValidate looks up stored entries for each link of
 * a live chain and returns Revoked when a subject is listed; otherwise it passes the collected
 * CRLs to RelayCrlWindows.CheckServer. Until TryRemember has stored a current entry, TryValidate
 * can only answer NotCovered or Revoked.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using DorvaVia.Core.Api;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Services;

internal static class RelayCrlCache
{
    /// <summary>
    /// Every read and write of Entries takes this lock, because the cache is static and shared by
    /// all callers.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds at most MaxSources entries. When the cache is full, a new source evicts the entry that
    /// expires soonest.
    /// </summary>
    private static readonly Dictionary<Uri, Entry> Entries = [];
    /// <summary>
    /// Constructed context tag [0], used for both the distributionPoint and the fullName wrappers.
    /// </summary>
    private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0, true);
    /// <summary>
    /// Primitive context tag [6], the GeneralName choice that carries a URI.
    /// </summary>
    private static readonly Asn1Tag UriName = new(TagClass.ContextSpecific, 6, false);
    private static readonly Asn1Tag Bool = new(UniversalTagNumber.Boolean, false);
    private static readonly Asn1Tag Utc = new(UniversalTagNumber.UtcTime, false);
    private const int MaxChain = 8, MaxSources = 8, MaxCrlBytes = 4194304, MaxCertificatesBytes = 131072;

    public static bool HasFreshEvidence
    {
        get { lock (Gate) { return Entries.Values.Any(entry => entry.IsCurrent(DateTimeOffset.UtcNow)); } }
    }

    public static Uri[] GetSources(X509Chain chain)
    {
        // A single-element chain or one longer than MaxChain yields no sources. The last element
        // has no issuer in the chain, so it is left out.
        if (chain.ChainElements.Count is < 2 or > MaxChain) return [];
        return chain.ChainElements.Cast<X509ChainElement>()
            .Take(chain.ChainElements.Count - 1)
            .SelectMany(element => SourcesFor(element.Certificate))
            .Distinct().Take(MaxSources).ToArray();
    }

    private static Uri[] SourcesFor(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[CrlSource.CrlDistributionPointsOid];
        // An extension larger than 4096 bytes is ignored rather than parsed.
        if (extension is null || extension.RawData.Length > 4096) return [];
        try
        {
            var outer = new AsnReader(extension.RawData, AsnEncodingRules.DER);
            var points = outer.ReadSequence();
            outer.ThrowIfNotEmpty();
            var results = new List<Uri>();
            while (points.HasData && results.Count < MaxSources)
            {
                var point = points.ReadSequence();
                // Points that start with something other than a [0] distributionPoint (for
                // example, only a cRLIssuer) are skipped.
                if (!point.HasData || !point.PeekTag().HasSameClassAndValue(Context0)) continue;
                var distribution = point.ReadSequence(Context0);
                // Any remaining field, such as reasons or cRLIssuer, disqualifies the point, as
                // does a relative name instead of a fullName.
                if (point.HasData || !distribution.PeekTag().HasSameClassAndValue(Context0)) continue;
                var full = distribution.ReadSequence(Context0);
                distribution.ThrowIfNotEmpty();
                while (full.HasData && results.Count < MaxSources)
                {
                    // Non-URI general names are consumed and skipped so the loop can reach later
                    // URIs.
                    if (!full.PeekTag().HasSameClassAndValue(UriName)) { full.ReadEncodedValue(); continue; }
                    var text = full.ReadCharacterString(UniversalTagNumber.IA5String, UriName);
                    // Only URIs that CrlSource.TryGetApiPath accepts are kept.
                    if (CrlSource.TryGetApiPath(text, out _)) results.Add(new Uri(text));
                }
            }
            return results.Distinct().ToArray();
        }
        catch (AsnContentException) { return []; }
    }

    public static bool TryRemember(Uri source, byte[] der, IReadOnlyList<byte[]> chainDer)
    {
        if (source is null || !CrlSource.TryGetApiPath(source.OriginalString, out _) ||
            der is null || der.Length is 0 or > MaxCrlBytes ||
            chainDer.Count is < 2 or > MaxChain || chainDer.Any(bytes => bytes is null or [] || bytes.Length > MaxCertificatesBytes))
            return false;
        try
        {
            // The copy means later changes to the caller's array cannot alter the stored bytes.
            var bytes = (byte[])der.Clone();
            using var list = RelayCrlWindows.Decode(bytes);
            if (list.IsInvalid) return false;
            for (var index = 0; index < chainDer.Count - 1; index++)
            {
                using var subject = new X509Certificate2(chainDer[index]);
                // Only a subject that advertises this source is paired with the next element as
                // its issuer.
                if (!SourcesFor(subject).Contains(source)) continue;
                using var issuer = new X509Certificate2(chainDer[index + 1]);
                if (!RelayCrlWindows.Applies(list, subject, issuer)) continue;
                var entry = ReadEntry(bytes, source, issuer);
                // The first link that matches decides the result. A stale or unparseable CRL
                // returns false without trying later links.
                if (entry is null || !entry.IsCurrent(DateTimeOffset.UtcNow)) return false;
                lock (Gate)
                {
                    // Ordering is only enforced against an entry from the same issuer key.
                    // Example: if number 5 is stored, then 5 with identical bytes returns true, 4
                    // returns false, and 6 with a later issue time replaces it.
                    if (Entries.TryGetValue(source, out var current) && current.IssuerKey.SequenceEqual(entry.IssuerKey))
                    {
                        if (current.Number == entry.Number) return current.Der.SequenceEqual(entry.Der);
                        if (entry.Number < current.Number || entry.Issued < current.Issued) return false;
                    }
                    if (!Entries.ContainsKey(source) && Entries.Count >= MaxSources)
                        Entries.Remove(Entries.OrderBy(pair => pair.Value.Expires).First().Key);
                    Entries[source] = entry;
                    return true;
                }
            }
            return false;
        }
        catch (AsnContentException) { return false; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>
    /// Requires a v2 CRL (version integer 1) whose inner algorithm equals the outer one and whose
    /// issuer name is byte-equal to the issuer certificate's subject.
    /// </summary>
    private static Entry? ReadEntry(byte[] bytes, Uri source, X509Certificate2 issuer)
    {
        var outer = new AsnReader(bytes, AsnEncodingRules.DER); var der = outer.ReadSequence(); outer.ThrowIfNotEmpty();
        var tbs = der.ReadSequence(); var algorithm = der.ReadEncodedValue();
        if (!der.TryReadPrimitiveBitString(out var unused, out var encodedSignature) || unused != 0) return null;
        der.ThrowIfNotEmpty();
        if (!tbs.ReadInteger().IsOne || !tbs.ReadEncodedValue().Span.SequenceEqual(algorithm.Span) ||
            !tbs.ReadEncodedValue().Span.SequenceEqual(issuer.SubjectName.RawData)) return null;
        var issued = ReadTime(tbs); var expires = ReadTime(tbs);
        // The optional revoked-certificates list is skipped. Extensions in the [0] wrapper are
        // required.
        if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence)) tbs.ReadSequence();
        var tagged = tbs.ReadSequence(Context0); tbs.ThrowIfNotEmpty(); var extensions = tagged.ReadSequence(); tagged.ThrowIfNotEmpty();
        BigInteger? number = null; var seen = new HashSet<string>(StringComparer.Ordinal);
        while (extensions.HasData)
        {
            var fields = extensions.ReadSequence(); var oid = fields.ReadObjectIdentifier();
            // A repeated extension OID makes the whole CRL unusable.
            if (!seen.Add(oid)) return null;
            var critical = fields.PeekTag().HasSameClassAndValue(Bool) && fields.ReadBoolean();
            var content = fields.ReadOctetString(); fields.ThrowIfNotEmpty();
            var value = new AsnReader(content, AsnEncodingRules.DER);
            switch (oid)
            {
                // This is the CRL Number extension. Its encoded INTEGER is capped at 22 bytes:
                // tag, length and 20 content octets. It then falls through to the number read
                // below the switch.
                case "2.5.29.20": if (content.Length > 22) return null; break;
                case CrlSource.IssuingDistributionPointOid:
                    if (!ValidScope(value, source)) return null; continue;
                case CrlSource.DeltaCrlIndicatorOid: return null;
                // Unknown non-critical extensions are skipped. An unknown critical one rejects the
                // CRL.
                default: if (!critical) continue; return null;
            }
            number = value.ReadInteger(); if (number.Value.Sign < 0) return null; value.ThrowIfNotEmpty();
        }
        // A CRL number is mandatory. A source with a path other than "/" also requires an issuing
        // distribution point.
        return number is { } parsed && (source.AbsolutePath == "/" || seen.Contains(CrlSource.IssuingDistributionPointOid))
            ? new Entry(bytes, issuer.GetPublicKey(), parsed, issued, expires) : null;
    }

    /// <summary>
    /// Times may be encoded as UTCTime or GeneralizedTime.
    /// </summary>
    private static DateTimeOffset ReadTime(AsnReader reader) => reader.PeekTag().HasSameClassAndValue(Utc)
        ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();

    /// <summary>
    /// A named scope must be a fullName holding exactly one URI that equals the source's original
    /// string. An unnamed scope is accepted only for a root-path source. Only optional [1] and [2]
    /// booleans may follow; any other field fails.
    /// </summary>
    private static bool ValidScope(AsnReader encoded, Uri source)
    {
        var scope = encoded.ReadSequence(); encoded.ThrowIfNotEmpty();
        if (scope.HasData && scope.PeekTag().HasSameClassAndValue(Context0))
        {
            var distribution = scope.ReadSequence(Context0);
            var full = distribution.ReadSequence(Context0); distribution.ThrowIfNotEmpty();
            if (full.ReadCharacterString(UniversalTagNumber.IA5String, UriName) != source.OriginalString) return false;
            full.ThrowIfNotEmpty();
        }
        else if (source.AbsolutePath != "/") return false;
        var onlyUser = new Asn1Tag(TagClass.ContextSpecific, 1); var indirect = new Asn1Tag(TagClass.ContextSpecific, 2);
        if (scope.HasData && scope.PeekTag().HasSameClassAndValue(onlyUser)) scope.ReadBoolean(onlyUser);
        if (scope.HasData && scope.PeekTag().HasSameClassAndValue(indirect)) scope.ReadBoolean(indirect);
        return !scope.HasData;
    }

    public static CachedRelayRevocationStatus TryValidate(System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain)
    {
        var elements = chain.ChainElements;
        if (elements.Count is < 2 or > MaxChain) return CachedRelayRevocationStatus.NotCovered;
        // A certificate that differs from the chain's leaf is reported as Revoked.
        if (!certificate.GetRawCertData().SequenceEqual(elements[0].Certificate.RawData))
            return CachedRelayRevocationStatus.Revoked;
        if (!HasFreshEvidence) return CachedRelayRevocationStatus.NotCovered;
        using var memory = RelayCrlWindows.MemoryStore();
        if (memory.IsInvalid) return CachedRelayRevocationStatus.NotCovered;
        var usable = false; var now = DateTimeOffset.UtcNow;
        for (var index = 0; index < elements.Count - 1; index++)
        {
            var subject = elements[index].Certificate; var issuer = elements[index + 1].Certificate;
            // Issuing certificates above the leaf are added to the memory store. The leaf itself
            // is passed separately to CheckServer.
            if (index > 0 && !RelayCrlWindows.AddCertificate(memory, subject)) return CachedRelayRevocationStatus.NotCovered;
            foreach (var source in SourcesFor(subject))
            {
                Entry? entry;
                lock (Gate) Entries.TryGetValue(source, out entry);
                // An entry is used only while it is current and stored under this issuer's public
                // key.
                if (entry is null || !entry.IsCurrent(now) || !entry.IssuerKey.SequenceEqual(issuer.GetPublicKey())) continue;
                using var list = RelayCrlWindows.Decode(entry.Der);
                if (list.IsInvalid || !RelayCrlWindows.ApplicableTo(list, subject)) continue;
                var contained = RelayCrlWindows.Contains(list, subject);
                if (contained == true) return CachedRelayRevocationStatus.Revoked;
                // An undetermined lookup, or a failure to add the CRL, gives up with NotCovered
                // rather than continuing.
                if (contained is null || !RelayCrlWindows.AddCrl(memory, list)) return CachedRelayRevocationStatus.NotCovered;
                usable = true;
            }
        }
        // At least one usable CRL must have been added before CheckServer gets to decide.
        return usable ? RelayCrlWindows.CheckServer(elements[0].Certificate, memory) : CachedRelayRevocationStatus.NotCovered;
    }

    private sealed record Entry(byte[] Der, byte[] IssuerKey, BigInteger Number, DateTimeOffset Issued, DateTimeOffset Expires)
    {
        /// <summary>
        /// The window is half-open: the issue time counts as current, but the expiry time does not.
        /// </summary>
        public bool IsCurrent(DateTimeOffset now) => Issued <= now && now < Expires;
    }
}
