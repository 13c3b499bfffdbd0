using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Services.Service
{
    /// <summary>
    /// What the background host service needs to host this PC unattended: the same API
    /// and the same relay the regular host uses.
    /// </summary>
    /// <remarks>
    /// The host password is stored under DPAPI with the LocalMachine scope, so that
    /// the service running as SYSTEM can read it while it still never appears in clear
    /// text in the file.
    /// </remarks>
    public sealed class ServiceConfig
    {
        /// <summary>
        /// Protect and Unprotect must be given the same entropy. If these bytes change, every
        /// stored password becomes unreadable and GetPassword returns null.
        /// </summary>
        private static readonly byte[] Entropy =
            "DorvaVia.ServiceAgent.v1"u8.ToArray();

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>Where the service keeps what it needs. Overridable for tests.</summary>
        private static readonly string? FolderOverride =
            Environment.GetEnvironmentVariable("DORVAVIA_SERVICE_DIR") is { Length: > 0 } folderOverride
                ? folderOverride : null;

        /// <summary>
        /// FolderOverride is read once, when the type initializes. Changing the environment
        /// variable later in the process moves none of these paths.
        /// </summary>
        public static string Folder => FolderOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaVia");
        public static string FilePath => Path.Combine(Folder, "service.json");
        public static string LogPath => Path.Combine(Folder, "service.log");

        /// <summary>A session that has joined as staff rather than as the device owner.</summary>
        public bool ForSupport { get; set; }

        public int? ServerPort { get; set; }

        /// <summary>
        /// Defaults are set so that a file which omits one of these properties still loads with the
        /// default rather than null.
        /// </summary>
        public string GuestId { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public string ApiBaseUrl { get; set; } = "";
        public string ServerHost { get; set; } = "";
        public TransportKind Transport { get; set; } = TransportKind.Udp;

        /// <summary>
        /// LocalMachine scope ties the Base64 text to this machine rather than to a user. That is
        /// what lets SYSTEM read what an administrator's session wrote, and it means the value does
        /// not work on another PC.
        /// </summary>
        public void SetPassword(string password) =>
            ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.LocalMachine));

        /// <summary>
        /// Returns null when the text is not Base64 or cannot be unprotected on this machine.
        /// Callers must treat null as "no password".
        /// </summary>
        public string? GetPassword()
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedPassword), Entropy, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return null;
            }
        }

        public static bool Exists => File.Exists(FilePath);

        /// <summary>The Host's own record of the account id that was in use when the service took over.</summary>
        public static string HostMarkerPath { get; } = FolderOverride != null
            ? Path.Combine(FolderOverride + "-public", "guest.txt")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaViaHost", "guest.txt");

        /// <summary>
        /// Marker format: the guest id on the first line, then "support" on a second line when
        /// hosted for support. HostedGuestId reads line one, and HostedIsSupport looks only past
        /// it.
        /// </summary>
        public static void WriteHostMarker(string guestId, bool support = false)
        {
            var content = support ? guestId + "\nsupport" : guestId;
            try
            {
                // The marker folder is separate from Folder, so the lockdown Save applies to
                // Folder does not reach it.
                Directory.CreateDirectory(Path.GetDirectoryName(HostMarkerPath)!);
                // An unchanged marker is left alone, which keeps its file and write time instead
                // of recreating it on every call.
                if (!File.Exists(HostMarkerPath) || File.ReadAllText(HostMarkerPath).Trim() != content)
                    WriteAfresh(HostMarkerPath, content);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>Writes a file of the host-writable folder as a new one, so a link left at its name is
        /// replaced rather than written through.</summary>
        private static void WriteAfresh(string path, string text)
        {
            // Deleting first and then opening with CreateNew means the write never goes through
            // whatever was at the name. If something reappears in between, CreateNew throws
            // instead of opening it.
            File.Delete(path);
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(file, new UTF8Encoding(false));
            writer.Write(text);
        }

        /// <summary>Whether the marker records this machine as hosted for support rather than for the device owner.</summary>
        public static bool HostedIsSupport()
        {
            try
            {
                // Skip(1) keeps a guest id that is itself "support" from being read as the flag.
                return File.Exists(HostMarkerPath)
                    && File.ReadAllLines(HostMarkerPath).Skip(1).Any(l => l.Trim() == "support");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static void DeleteHostMarker()
        {
            try { File.Delete(HostMarkerPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>The guest id this machine is a Host under, whether the service or the regular Host runs.</summary>
        public static string? HostedGuestId()
        {
            // The service's configuration first, then the Host's marker.
            var marked = Load()?.GuestId;
            // The service configuration wins; an empty GuestId there falls through to the marker.
            if (!string.IsNullOrEmpty(marked)) return marked;
            try
            {
                if (!File.Exists(HostMarkerPath)) return null;
                var first = File.ReadAllLines(HostMarkerPath).FirstOrDefault()?.Trim();
                return string.IsNullOrEmpty(first) ? null : first;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>Returns null rather than throwing when the file is missing or not readable.</summary>
        public static ServiceConfig? Load()
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(FilePath))
                    : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Save()
        {
            // The folder is locked down before the file is written, so service.json inherits the
            // restricted ACL from the moment it exists.
            Directory.CreateDirectory(Folder);
            LockDown(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }

        public static void Delete()
        {
            try { File.Delete(FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>The service runs as SYSTEM, so it cannot read the signed-in user's
        /// HKCU; the Host mirrors its host-facing preferences into this file for it.</summary>
        public static string AgentSettingsPath { get; } = Path.Combine(Folder, "agent-settings.json");

        /// <summary>How the Host asks a running agent to re-read the shared configuration.</summary>
        public static string RefreshRequestPath { get; } = Path.Combine(Folder, "refresh-request.txt");

        public static bool RequestRefresh()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(RefreshRequestPath, DateTime.UtcNow.ToString("O"));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Lets the notification area show the viewers who are connected right now.</summary>
        public static string SessionsPath { get; } = Path.Combine(
            Path.GetDirectoryName(HostMarkerPath)!, "sessions.txt");

        private static string RelayStatusPath { get; } = Path.Combine(
            Path.GetDirectoryName(HostMarkerPath)!, "relay-online.txt");

        private static string RelayHoldPath { get; } = Path.Combine(
            Path.GetDirectoryName(HostMarkerPath)!, "relay-hold.txt");

        /// <summary>
        /// Ids that are blank or longer than 32 characters get no path. Upper-casing first makes
        /// ids that differ only in case share one file. The SHA-256 digest is 32 bytes, which
        /// becomes 64 hex characters once the dashes are removed, so the name is "ensure-relay-"
        /// plus 64 hex characters plus ".req".
        /// </summary>
        private static string? RelayEnsurePath(string? id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 32) return null;
            using var sha = SHA256.Create();
            var digest = BitConverter.ToString(sha.ComputeHash(
                Encoding.UTF8.GetBytes(id.ToUpperInvariant()))).Replace("-", "");
            return Path.Combine(Path.GetDirectoryName(HostMarkerPath)!, "ensure-relay-" + digest + ".req");
        }

        private static bool IsFresh(DateTime written, TimeSpan lifetime)
        {
            // A negative age, meaning a write time in the future, is not fresh. The bound is
            // exclusive, so a file exactly 15 s old is already stale.
            var age = DateTime.UtcNow - written;
            return age >= TimeSpan.Zero && age < lifetime;
        }

        /// <summary>The current-session trigger the public-folder host can write.</summary>
        internal static bool RequestRelayEnsure(string? id)
        {
            var file = RelayEnsurePath(id);
            if (file == null) return false;
            try
            {
                // A folder that is a reparse point is refused rather than written into.
                if ((Directory.CreateDirectory(Path.GetDirectoryName(file)!).Attributes
                        & FileAttributes.ReparsePoint) != 0) return false;
                var existing = new FileInfo(file);
                if (existing.Exists)
                {
                    // Only an empty plain file counts as a request. One with content, or a link,
                    // is left in place and reported false.
                    if ((existing.Attributes & FileAttributes.ReparsePoint) != 0 || existing.Length != 0) return false;
                    // At most one new request per lifetime from the host-writable folder.
                    if (IsFresh(existing.LastWriteTimeUtc, RelayStatusLifetime)) return true;
                    // A stale request is removed so that CreateNew below can give it a new write
                    // time.
                    existing.Delete();
                }
                // The empty file's existence and write time are the whole request. If another
                // writer creates it first, CreateNew throws an IOException, and this returns
                // false.
                using var created = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>Removes the observed current request and reports only what it still carried.</summary>
        internal static bool TakeRelayEnsure(string? id)
        {
            var file = RelayEnsurePath(id);
            if (file == null) return false;
            try
            {
                var observed = new FileInfo(file);
                if (!observed.Exists || observed.Directory!.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || (observed.Attributes & FileAttributes.ReparsePoint) != 0 || observed.Length != 0) return false;
                // Rename is the moment ownership changes: a fresh request written
                // afterwards takes the old path unopened.
                var detached = file + "." + Guid.NewGuid().ToString("N");
                File.Move(file, detached);
                try
                {
                    // These checks are repeated on the moved file, because only its state after
                    // the rename counts. A stale request is still consumed but reported false.
                    var accepted = new FileInfo(detached);
                    return (accepted.Attributes & FileAttributes.ReparsePoint) == 0
                        && accepted.Length == 0 && IsFresh(accepted.LastWriteTimeUtc, RelayStatusLifetime);
                }
                finally { File.Delete(detached); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>The match lifetime and the host's opening grace, separately: a match should clear
        /// quickly once the host has stopped asserting it, while a host that is still validating its
        /// own registration has come through the service anyway.</summary>
        internal static readonly TimeSpan RelayStatusLifetime = TimeSpan.FromSeconds(15);
        internal static readonly TimeSpan RelayOpeningGrace = TimeSpan.FromSeconds(65);

        /// <summary>Records whether the signed-in host currently has a live relay registration, so a
        /// homed service session can answer a staff desk without a second, competing registration.</summary>
        public static void PublishRelayStatus(string? id, bool online)
        {
            WriteRelayStatus(online ? id : null);
        }

        /// <summary>The host is acquiring a registration and will assert a match shortly; gives the
        /// service a short grace so a fresh claim does not lose its session on that window.</summary>
        internal static void PublishRelayConnecting(string? id) => WriteRelayStatus(id + "\nconnecting");

        private static void WriteRelayStatus(string? status)
        {
            try
            {
                var folder = new DirectoryInfo(Path.GetDirectoryName(RelayStatusPath)!);
                // A linked folder is neither written nor cleared.
                if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0) return;
                // If the folder does not exist, Delete throws DirectoryNotFoundException, an
                // IOException that the catch absorbs.
                if (status == null) { File.Delete(RelayStatusPath); return; }
                folder.Create();
                // In the shared watched folder, the land must be the rename:
                // a copied temporary would be live while its bytes arrive.
                var incoming = Path.Combine(folder.FullName, "relay-" + Guid.NewGuid().ToString("N") + ".tmp");
                // The unique temporary name plus CreateNew means two writers never share one
                // temporary file.
                using (var file = new FileStream(incoming, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(file, new UTF8Encoding(false))) writer.Write(status);
                try {
                    // Replace needs an existing destination, and Move needs an absent one, hence
                    // the two branches.
                    if (File.Exists(RelayStatusPath)) { File.Replace(incoming, RelayStatusPath, null); }
                    else File.Move(incoming, RelayStatusPath);
                }
                finally { File.Delete(incoming); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        public static bool RelayOnline(string? id) => RelayStatusMatches(id);

        /// <summary>
        /// This must match PublishRelayConnecting's text exactly. For id "AB12", online is "AB12"
        /// and connecting is "AB12\nconnecting", so RelayOnline never matches a connecting record.
        /// </summary>
        internal static bool RelayConnecting(string? id) => RelayStatusMatches(id + "\nconnecting");

        /// <summary>The agent asks the relay again every minute while it holds the account elsewhere, so a
        /// hold it stopped repeating is over.</summary>
        private static readonly TimeSpan RelayHoldLifetime = TimeSpan.FromMinutes(3);

        /// <summary>Records the relay's reason (its error code) for keeping this account's connection away from
        /// this PC, so the signed-in window can say why; a null code clears it.</summary>
        public static void PublishRelayHold(string? id, string? code)
        {
            try
            {
                var folder = new DirectoryInfo(Path.GetDirectoryName(RelayHoldPath)!);
                if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0) return;
                // A blank id or code clears the hold instead of writing it.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(code)) { File.Delete(RelayHoldPath); return; }
                folder.Create();
                WriteAfresh(RelayHoldPath, id + "\n" + code);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>The relay's reason for holding this account elsewhere, or null when there is none.</summary>
        public static string? ReadRelayHold(string id)
        {
            try
            {
                var info = new FileInfo(RelayHoldPath);
                // Files over 256 bytes, links and holds older than 3 minutes are ignored. That is
                // three missed one-minute repeats.
                if (!info.Exists || info.Length > 256 || (info.Attributes & FileAttributes.ReparsePoint) != 0
                    || !IsFresh(info.LastWriteTimeUtc, RelayHoldLifetime)) return null;
                var lines = File.ReadAllLines(RelayHoldPath);
                // The id is compared case-insensitively, and an empty reason counts as no hold.
                return lines.Length >= 2 && string.Equals(lines[0].Trim(), id, StringComparison.OrdinalIgnoreCase)
                    && lines[1].Trim().Length > 0 ? lines[1].Trim() : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        private static bool RelayStatusMatches(string? status)
        {
            try
            {
                var info = new FileInfo(RelayStatusPath);
                if (!info.Exists || !IsFresh(info.LastWriteTimeUtc, RelayStatusLifetime)
                    || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                // FileShare.Delete lets the publisher's rename or replace proceed while this read
                // is open.
                using var opened = new FileStream(info.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                if (opened.Length > 256) return false;
                using var reader = new StreamReader(opened, Encoding.UTF8);
                // The whole content is compared with no trimming, so a null status never matches.
                // A match holds only for 15 s after the last write.
                return string.Equals(reader.ReadToEnd(), status, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>Publishes the names of the client sessions connected right now; an empty set deletes
        /// the file so the notification area falls back to the standby state.</summary>
        public static void WriteSessions(IReadOnlyCollection<string> names)
        {
            try
            {
                if (names.Count == 0)
                {
                    File.Delete(SessionsPath);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(SessionsPath)!);
                // One name per line, so a name that contains a line break reads back as several
                // entries.
                WriteAfresh(SessionsPath, string.Concat(names.Select(name => name + Environment.NewLine)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        public static string[] ReadSessions()
        {
            try
            {
                var info = new FileInfo(SessionsPath);
                // A publish older than 30 s reads as no sessions, so the writer must republish
                // within that time for its list to show.
                if (!info.Exists || DateTime.UtcNow - info.LastWriteTimeUtc > SessionsStale)
                    return Array.Empty<string>();
                // Blank lines are dropped.
                return File.ReadAllLines(SessionsPath).Where(line => line.Trim().Length > 0).ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>How recent a sessions publish must be for its content to count.</summary>
        public static readonly TimeSpan SessionsStale = TimeSpan.FromSeconds(30);

        /// <summary>Asks the background host to end its client sessions; consumed there with
        /// <see cref="TakeEndRequest"/>.</summary>
        public static string EndRequestPath { get; } = Path.Combine(
            Path.GetDirectoryName(HostMarkerPath)!, "end-request.txt");

        public static bool RequestEndSessions()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(EndRequestPath)!);
                File.WriteAllText(EndRequestPath, DateTime.UtcNow.ToString("O"));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Consumes an end request if there is one.</summary>
        public static bool TakeEndRequest()
        {
            try
            {
                if (!File.Exists(EndRequestPath)) return false;
                // Only the file's presence is the request, and its content is never read. Deleting
                // it makes one request act once.
                File.Delete(EndRequestPath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// SYSTEM and Administrators only. Inherited by the files the service writes
        /// into the folder, so the log and the notification channel are not left open
        /// to ordinary users just because they are written by the service.
        /// </summary>
        private static void LockDown(string folder)
        {
            var acl = new DirectorySecurity();
            // Inherited entries are discarded, not copied, so the folder keeps only the two rules
            // below.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
            {
                // Both flags carry the rule to subfolders and files created inside.
                acl.AddAccessRule(new FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            // The folder's whole access list is replaced on every Save.
            new DirectoryInfo(folder).SetAccessControl(acl);
        }

        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The Host and the service both write here; 256 KB keeps the
                // history that explains a problem without letting it grow forever.
                var file = new FileInfo(LogPath);
                // Over 262,144 bytes the log is deleted outright, not trimmed, and the next line
                // starts a new file.
                if (file.Exists && file.Length > 256 * 1024) File.Delete(LogPath);
                // Stamped in local time, unlike the UTC request files.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must not take the host down with it.
            }
        }
    }
}
