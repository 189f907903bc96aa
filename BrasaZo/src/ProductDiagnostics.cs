/*
 * Writes best-effort diagnostic logs for the application and bundles them into a redacted zip
 * support package. Exception reports, configuration notes, connection changes and license
 * decisions each append to their own log file. An opt-in runtime diagnostics log holds
 * tab-separated counter snapshots and events; it is capped at 4 MiB and keeps one previous file.
 * The log writers and the mutable static session state share one lock, and every writer swallows
 * its own I/O failures so that diagnostics cannot break the caller. ExportPackage first flushes a
 * runtime snapshot, then builds the archive in a temporary file, passing each log tail, summary
 * and settings file through the same redaction before the archive is renamed into place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace BrasaZo
{
    internal static class ProductDiagnostics
    {
        /// <summary>
        /// Only the last 1 MiB of each log is copied into a package. ReadTextTail drops the partial
        /// first line after seeking, so a trimmed log begins on a whole line.
        /// </summary>
        private const int MaxLogBytes = 1024 * 1024;
        /// <summary>
        /// The layout CSV gets a larger 2 MiB tail, and its header row is put back when earlier
        /// rows are cut.
        /// </summary>
        private const int MaxCsvBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Guards the log writers and the mutable static fields below. Methods whose names end in
        /// Locked assume the caller already holds it and take no lock themselves.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Matches a token made of the literal prefix shown plus two dot-separated runs of letters,
        /// digits, underscores or hyphens. RedactText replaces the whole match.
        /// </summary>
        private static readonly Regex EntitlementRegex = new Regex(@"t3dx1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a listed key word followed by ':' or '=' and a value that runs up to whitespace,
        /// a comma or a semicolon. Group 1 keeps the key as written. Example: 'Token: abc123, x'
        /// becomes 'Token=[REDACTED], x'. The leading \b means 'mytoken=abc' does not match.
        /// </summary>
        private static readonly Regex SensitiveAssignmentRegex = new Regex(
            @"(?im)\b(license(?:key)?|token|secret|password|authorization|api[_-]?key|payment|card(?:number)?)\s*[:=]\s*([^\s,;\r\n]+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Case-insensitive address pattern that requires a top-level part of at least two letters
        /// after the last dot.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Last non-blank instrument seen, stored after Clean. It starts as 'n/a' so that an
        /// exception report written before any instrument is known still has a value.
        /// </summary>
        private static string currentInstrument = "n/a";
        /// <summary>
        /// Signatures of the last connection line and the last license line that were written. An
        /// identical signature is skipped, and disabling the matching recorder resets it to null so
        /// the next enabled call writes again.
        /// </summary>
        private static string lastConnectionSignature;
        private static string lastLicenseSignature;
        /// <summary>
        /// Volatile because StartupComplete reads it without taking the lock.
        /// </summary>
        private static volatile bool startupComplete;

        /// <summary>Bounded built-in diagnostics: counters and session metadata only (no extra telemetry endpoints).</summary>
        private const long RuntimeDiagnosticsMaxBytes = 4 * 1024 * 1024;
        private const string RuntimeDiagnosticsFileName = "BrasaZoDiagnostics.log";
        private const string RuntimeDiagnosticsPreviousFileName = "BrasaZoDiagnostics.previous.log";
        /// <summary>
        /// Volatile because RuntimeDiagnosticsEnabled reads it outside the lock. It is changed only
        /// inside ConfigureRuntimeDiagnostics while Sync is held.
        /// </summary>
        private static volatile bool runtimeDiagnosticsEnabled;
        /// <summary>
        /// Session start time and id are set only while runtime diagnostics are on. When they are
        /// switched off the values return to default(DateTime) and 'n/a', and the payload builder
        /// prints either as 'n/a'.
        /// </summary>
        private static DateTime runtimeDiagnosticsSessionStartedUtc;
        private static string runtimeDiagnosticsSessionId = "n/a";

        internal static bool StartupComplete => startupComplete;

        internal static bool RuntimeDiagnosticsEnabled => runtimeDiagnosticsEnabled;

        internal static void MarkStartupComplete()
        {
            startupComplete = true;
        }

        /// <summary>
        /// A blank value is ignored, so the previously known instrument stays in place.
        /// </summary>
        internal static void SetCurrentInstrument(string instrument)
        {
            if (string.IsNullOrWhiteSpace(instrument))
            {
                return;
            }

            lock (Sync)
            {
                currentInstrument = Clean(instrument);
            }
        }

        /// <summary>
        /// Follows RootException to the deepest cause and returns its message through Clean, so a
        /// null exception or a blank message gives 'n/a'.
        /// </summary>
        internal static string RootExceptionMessage(Exception ex)
        {
            Exception root = RootException(ex);
            return Clean(root == null ? null : root.Message);
        }

        /// <summary>
        /// Appends one block to the error log: a 72-character rule, the UTC time, the context,
        /// environment facts, then the exception tree from AppendException and a blank line. The
        /// block is built in memory before the single append, so a failure while gathering facts
        /// writes nothing.
        /// </summary>
        internal static void WriteException(string context, Exception ex)
        {
            lock (Sync)
            {
                try
                {
                    // Log folders are created first; File.AppendAllText creates a missing file but
                    // not a missing directory.
                    StandaloneAppPaths.EnsureDirectories();
                    StringBuilder text = new StringBuilder(4096);
                    text.AppendLine(new string('=', 72));
                    text.AppendLine("timestampUtc=" + DateTime.UtcNow.ToString("O"));
                    text.AppendLine("context=" + Clean(context));
                    text.AppendLine("app.name=BrasaZo");
                    text.AppendLine("app.version=" + ProductIdentity.Version);
                    text.AppendLine("build.mode=" + BuildMode());
                    text.AppendLine("previewMode=false");
                    text.AppendLine("licenseEnforcementEnabled=true");
                    text.AppendLine("instrument=" + Clean(currentInstrument));
                    text.AppendLine("settings.path.active=" + StandaloneAppPaths.SettingsPath("OverlaySettings.ini"));
                    text.AppendLine("settings.path.2d=" + StandaloneAppPaths.SettingsPath("OverlaySettings.2D.ini"));
                    text.AppendLine("settings.path.3d=" + StandaloneAppPaths.SettingsPath("OverlaySettings.3D.ini"));
                    text.AppendLine("layout.path=" + StandaloneAppPaths.SettingsPath("DockWindowLayout.ini"));
                    // Reports the first renderer DLL candidate that exists. When none exists it
                    // reports the first candidate path, so nativeDll.exists=false names the first
                    // place searched.
                    string nativeDll = ResolveNativeDllPath();
                    text.AppendLine("nativeDll.path=" + nativeDll);
                    text.AppendLine("nativeDll.exists=" + File.Exists(nativeDll).ToString().ToLowerInvariant());
                    text.AppendLine("process.architecture=" + RuntimeInformation.ProcessArchitecture);
                    text.AppendLine("runtime=" + RuntimeInformation.FrameworkDescription);
                    text.AppendLine("os=" + RuntimeInformation.OSDescription);
                    AppendException(text, ex, 0);
                    text.AppendLine();

                    File.AppendAllText(StandaloneAppPaths.LogPath("StandaloneErrors.log"), text.ToString());
                }
                catch
                {
                    // Diagnostics must never mask the original application exception.
                }
            }
        }

        /// <summary>
        /// Line breaks become spaces so each message stays on one line, and a null message writes
        /// an empty line. Tabs are not replaced here, unlike Clean.
        /// </summary>
        internal static void RecordConfigurationDiagnostic(string message)
        {
            lock (Sync)
            {
                try
                {
                    StandaloneAppPaths.EnsureDirectories();
                    string safeMessage = (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
                    File.AppendAllText(StandaloneAppPaths.LogPath("BrasaZoConfigurationDiagnostics.log"), safeMessage);
                }
                catch
                {
                    // Intentionally ignored.
                }
            }
        }

        internal static string RuntimeDiagnosticsLogPath => StandaloneAppPaths.LogPath(RuntimeDiagnosticsFileName);

        internal static string RuntimeDiagnosticsPreviousLogPath => StandaloneAppPaths.LogPath(RuntimeDiagnosticsPreviousFileName);


        /// <summary>
        /// A call that matches the current state returns early. A new session, including archiving
        /// of the old file, therefore starts only on a real change from off to on.
        /// </summary>
        internal static void ConfigureRuntimeDiagnostics(bool enabled)
        {
            lock (Sync)
            {
                if (runtimeDiagnosticsEnabled == enabled)
                {
                    return;
                }

                if (enabled)
                {
                    // Archiving happens before the new id is set, so the previous session's whole
                    // file moves to the previous-log name and the current file holds only this
                    // session's lines.
                    ArchiveCurrentRuntimeDiagnosticsSessionLocked();
                    runtimeDiagnosticsSessionStartedUtc = DateTime.UtcNow;
                    runtimeDiagnosticsSessionId = Guid.NewGuid().ToString("N");
                    ProductionAuthorityDiagnostics.Configure(true);
                    runtimeDiagnosticsEnabled = true;
                    // Written after the new id and start time are assigned, so the 'enabled' line
                    // carries the new session's values.
                    WriteRuntimeDiagnosticLineLocked("enabled", BuildRuntimeDiagnosticsPayloadLocked(true));
                    return;
                }

                if (runtimeDiagnosticsEnabled)
                {
                    // Written before the id and start time are cleared below, so the 'disabled'
                    // line still names the session being closed.
                    WriteRuntimeDiagnosticLineLocked("disabled", BuildRuntimeDiagnosticsPayloadLocked(false));
                }

                runtimeDiagnosticsEnabled = false;
                ProductionAuthorityDiagnostics.Configure(false);
                runtimeDiagnosticsSessionStartedUtc = default(DateTime);
                runtimeDiagnosticsSessionId = "n/a";
            }
        }

        /// <summary>
        /// Appends a current counter snapshot so that an export contains up-to-date totals. It does
        /// nothing while runtime diagnostics are off.
        /// </summary>
        internal static void FlushRuntimeDiagnosticsForExport()
        {
            lock (Sync)
            {
                if (!runtimeDiagnosticsEnabled)
                {
                    return;
                }

                WriteRuntimeDiagnosticLineLocked("exportSnapshot", BuildRuntimeDiagnosticsPayloadLocked(true));
            }
        }

        /// <summary>
        /// Category and event name are cleaned of tabs and line breaks, but the payload is written
        /// exactly as given. Callers must therefore keep it single-line for the file to stay one
        /// record per line.
        /// </summary>
        internal static void RecordRuntimeDiagnostic(string category, string eventName, string payload)
        {
            lock (Sync)
            {
                if (!runtimeDiagnosticsEnabled)
                {
                    return;
                }

                WriteRuntimeDiagnosticLineLocked(Clean(category), Clean(eventName), payload);
            }
        }

        /// <summary>
        /// Builds a tab-separated key=value list in a fixed order: source, enabled as 1 or 0,
        /// session id, start time in round-trip format or 'n/a', then five counters. All five
        /// counters come from one ProductionAuthorityDiagnostics snapshot.
        /// </summary>
        private static string BuildRuntimeDiagnosticsPayloadLocked(bool enabled)
        {
            ProductionAuthorityDiagnosticsSnapshot snap = ProductionAuthorityDiagnostics.Snapshot();
            StringBuilder payload = new StringBuilder(512);
            payload.Append("diagnostics.source=builtin");
            payload.Append('\t').Append("diagnostics.enabled=").Append(enabled ? 1 : 0);
            payload.Append('\t')
                .Append("diagnostics.sessionId=")
                .Append(Clean(runtimeDiagnosticsSessionId));
            payload.Append('\t')
                .Append("diagnostics.sessionStartedUtc=")
                .Append(
                    runtimeDiagnosticsSessionStartedUtc == default(DateTime)
                        ? "n/a"
                        : runtimeDiagnosticsSessionStartedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            payload.Append('\t')
                .Append("authority.invalidResult.count=")
                .Append(snap.AuthorityInvalidResultCount);
            payload.Append('\t')
                .Append("tradeAnchor.missing.count=")
                .Append(snap.TradeAnchorMissingCount);
            payload.Append('\t')
                .Append("bufferAuthority.invalid.count=")
                .Append(snap.BufferAuthorityInvalidCount);
            payload.Append('\t')
                .Append("projectionContract.failure.count=")
                .Append(snap.ProjectionContractFailureCount);
            payload.Append('\t')
                .Append("renderException.count=")
                .Append(snap.RenderExceptionCount);
            return payload.ToString();
        }

        /// <summary>
        /// Keeps at most one earlier session. The previous file is deleted first, an empty current
        /// file is deleted rather than archived, and a non-empty current file is renamed to the
        /// previous-log name.
        /// </summary>
        private static void ArchiveCurrentRuntimeDiagnosticsSessionLocked()
        {
            string current = RuntimeDiagnosticsLogPath;
            string previous = RuntimeDiagnosticsPreviousLogPath;
            try
            {
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }

                if (!File.Exists(current))
                {
                    return;
                }

                FileInfo info = new FileInfo(current);
                if (info.Length <= 0)
                {
                    File.Delete(current);
                    return;
                }

                File.Move(current, previous);
            }
            catch
            {
                // If the delete or rename above throws, the current file is copied over the
                // previous one and then truncated to empty. This still separates the two sessions
                // when a move is not possible.
                try
                {
                    if (File.Exists(current))
                    {
                        File.Copy(current, previous, overwrite: true);
                        File.WriteAllText(current, string.Empty, new UTF8Encoding(false));
                    }
                }
                catch
                {
                    // Diagnostics must not block startup.
                }
            }
        }

        /// <summary>
        /// Shorthand used for session lifecycle lines, which all share the 'runtimeDiagnostics'
        /// category.
        /// </summary>
        private static void WriteRuntimeDiagnosticLineLocked(string eventName, string payload)
        {
            WriteRuntimeDiagnosticLineLocked("runtimeDiagnostics", eventName, payload);
        }

        /// <summary>
        /// Line format is the UTC round-trip time, the category, 'event=' plus the name, then the
        /// payload, all tab-separated. The UTF-8 byte count is taken before writing so that
        /// rotation can make room for the whole line. The caller must hold Sync.
        /// </summary>
        private static void WriteRuntimeDiagnosticLineLocked(string category, string eventName, string payload)
        {
            try
            {
                StandaloneAppPaths.EnsureDirectories();
                string line = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                              + "\t" + Clean(category)
                              + "\tevent=" + Clean(eventName)
                              + "\t" + (payload ?? string.Empty)
                              + Environment.NewLine;
                int lineBytes = System.Text.Encoding.UTF8.GetByteCount(line);
                RotateRuntimeDiagnosticsIfNeededLocked(lineBytes);
                // Written as UTF-8 without a byte order mark, matching the truncation in the
                // archive fallback.
                File.AppendAllText(RuntimeDiagnosticsLogPath, line, new UTF8Encoding(false));
            }
            catch
            {
                // Built-in runtime log is best-effort.
            }
        }

        /// <summary>
        /// Moves the current file to the previous-log name when its length plus the incoming line
        /// would exceed 4 MiB. Example: a 4,194,250-byte file plus a 100-byte line gives 4,194,350,
        /// which is over 4,194,304, so the file is rotated and the line starts a new file. A
        /// missing file, or a length that cannot be read, skips rotation.
        /// </summary>
        private static void RotateRuntimeDiagnosticsIfNeededLocked(int incomingBytes)
        {
            string currentPath = RuntimeDiagnosticsLogPath;
            if (!File.Exists(currentPath))
            {
                return;
            }

            long length;
            try { length = new FileInfo(currentPath).Length; }
            catch { return; }

            if (length + Math.Max(0, incomingBytes) <= RuntimeDiagnosticsMaxBytes)
            {
                return;
            }

            string rotated = RuntimeDiagnosticsPreviousLogPath;
            try
            {
                if (File.Exists(rotated))
                {
                    // Only one rotated file is kept; the older one is deleted to free the name.
                    File.Delete(rotated);
                }

                File.Move(currentPath, rotated);
            }
            catch
            {
                // Best-effort rotation only.
            }
        }

        /// <summary>
        /// The instrument is updated whenever the status has a non-blank one, even when recording
        /// is disabled or the line is skipped as a duplicate.
        /// </summary>
        internal static void RecordConnectionStatus(bool enabled, BrasaZoConnectionStatus status)
        {
            lock (Sync)
            {
                if (status != null && !string.IsNullOrWhiteSpace(status.Instrument))
                {
                    currentInstrument = Clean(status.Instrument);
                }

                if (!enabled)
                {
                    lastConnectionSignature = null;
                    return;
                }

                if (status == null)
                {
                    return;
                }

                // Trading products need lifecycle history, but must never turn a temporary disconnect
                // (or a short reconnect loop) into a tight disk-write loop.  Record only meaningful changes.
                string signature = status.State.ToString() + "|" +
                                   status.BridgeFound + "|" +
                                   status.Connected + "|" +
                                   status.Instrument + "|" +
                                   status.Error;
                // The raw error text is part of the signature, so a change in the error message
                // alone produces a new line.
                if (string.Equals(signature, lastConnectionSignature, StringComparison.Ordinal))
                {
                    return;
                }
                // The signature is stored before the write is attempted, so a failed append is not
                // retried for the same state.
                lastConnectionSignature = signature;

                try
                {
                    StandaloneAppPaths.EnsureDirectories();
                    StringBuilder text = new StringBuilder(256);
                    text.Append(DateTime.UtcNow.ToString("O"));
                    text.Append('\t').Append(status.State);
                    text.Append('\t').Append("bridgeFound=").Append(status.BridgeFound.ToString().ToLowerInvariant());
                    text.Append('\t').Append("connected=").Append(status.Connected.ToString().ToLowerInvariant());
                    text.Append('\t').Append("instrument=").Append(Clean(status.Instrument));
                    // The error field is written only when the error is non-blank, so lines for
                    // healthy states have one field fewer.
                    if (!string.IsNullOrWhiteSpace(status.Error))
                    {
                        text.Append('\t').Append("error=").Append(Clean(status.Error));
                    }
                    text.AppendLine();

                    File.AppendAllText(StandaloneAppPaths.LogPath("BrasaZoConnection.log"), text.ToString());
                }
                catch
                {
                    // Intentionally ignored.
                }
            }
        }

        /// <summary>
        /// Deduplicates like RecordConnectionStatus. The signature covers state, plan, feature,
        /// allowed and reason, but not expiry, grace or device status, so a change in those alone
        /// writes no new line.
        /// </summary>
        internal static void RecordLicenseDecision(bool enabled, LicenseSnapshot snapshot, LicenseDecision decision)
        {
            lock (Sync)
            {
                if (!enabled)
                {
                    lastLicenseSignature = null;
                    return;
                }
                if (snapshot == null || decision == null)
                {
                    return;
                }

                string signature = snapshot.State.ToString() + "|" +
                                   snapshot.Plan + "|" +
                                   decision.Feature + "|" +
                                   decision.Allowed + "|" +
                                   decision.Reason;
                if (string.Equals(signature, lastLicenseSignature, StringComparison.Ordinal))
                {
                    return;
                }
                lastLicenseSignature = signature;

                try
                {
                    StandaloneAppPaths.EnsureDirectories();
                    long graceRemaining = 0;
                    if (snapshot.OfflineGraceUntilUtc.HasValue)
                    {
                        // Seconds left are truncated toward zero and clamped at 0. Example: 90.7
                        // seconds ahead gives 90, and a time 5.3 seconds in the past gives -5,
                        // which is raised to 0.
                        graceRemaining = Math.Max(0, (long)(snapshot.OfflineGraceUntilUtc.Value - DateTimeOffset.UtcNow).TotalSeconds);
                    }

                    StringBuilder text = new StringBuilder(320);
                    text.Append(DateTime.UtcNow.ToString("O"));
                    text.Append('\t').Append("featureDecision");
                    text.Append('\t').Append("licenseState=").Append(snapshot.State);
                    text.Append('\t').Append("plan=").Append(Clean(snapshot.Plan));
                    text.Append('\t').Append("feature=").Append(decision.Feature);
                    text.Append('\t').Append("allowed=").Append(decision.Allowed.ToString().ToLowerInvariant());
                    text.Append('\t').Append("reason=").Append(Clean(decision.Reason));
                    // An expiry time is converted to UTC before formatting, so every time value in
                    // this log is UTC.
                    text.Append('\t').Append("expiresUtc=").Append(snapshot.ExpiresUtc.HasValue ? snapshot.ExpiresUtc.Value.UtcDateTime.ToString("O") : "n/a");
                    text.Append('\t').Append("offlineGraceRemainingSeconds=").Append(graceRemaining);
                    text.Append('\t').Append("deviceStatus=").Append(snapshot.DeviceStatus);
                    text.AppendLine();

                    File.AppendAllText(StandaloneAppPaths.LogPath("BrasaZoLicense.log"), text.ToString());
                }
                catch
                {
                    // Intentionally ignored.
                }
            }
        }

        /// <summary>
        /// Unlike the log writers, this method lets failures reach the caller. It throws on a null
        /// request, and after any later failure it deletes the temporary file and rethrows. On
        /// success it returns the full path of the new zip in the logs folder.
        /// </summary>
        internal static string ExportPackage(DiagnosticsExportRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            StandaloneAppPaths.EnsureDirectories();
            // Flushes before any log is read so that the runtime log copied into the package ends
            // with a current snapshot.
            FlushRuntimeDiagnosticsForExport();
            string outputPath = UniquePackagePath();
            // The archive is written under a .tmp name and renamed only when complete, so a file
            // at outputPath is never a partial package.
            string temporaryPath = outputPath + ".tmp";

            try
            {
                // CreateNew fails if the .tmp file already exists, which is why UniquePackagePath
                // also skips names that have a leftover .tmp file.
                using (FileStream output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    WriteText(zip, "version.txt", BuildVersionText());
                    WriteText(zip, "app.log", ComposeLog(
                        Path.Combine(StandaloneAppPaths.LogsDirectory, "StandaloneErrors.log"),
                        "No application errors have been recorded.",
                        null));
                    WriteText(zip, "connection.log", ComposeLog(
                        Path.Combine(StandaloneAppPaths.LogsDirectory, "BrasaZoConnection.log"),
                        "No connection history has been recorded.",
                        request.ConnectionSummary));
                    WriteText(zip, "runtime_diagnostics.log", ComposeLog(
                        RuntimeDiagnosticsLogPath,
                        "No built-in runtime diagnostics have been recorded.",
                        null));
                    // The previous runtime log is added only when it exists, so its empty fallback
                    // text is never used.
                    if (File.Exists(RuntimeDiagnosticsPreviousLogPath))
                    {
                        WriteText(zip, "runtime_diagnostics_previous.log", ComposeLog(
                            RuntimeDiagnosticsPreviousLogPath,
                            string.Empty,
                            null));
                    }
                    WriteText(zip, "preview_soak.log", ComposeLog(
                        Path.Combine(StandaloneAppPaths.LogsDirectory, "BrasaZoPreviewSoakDiagnostics.log"),
                        "No preview soak diagnostics have been recorded.",
                        null));
                    // The renderer summary is not backed by a file; a blank summary is replaced by
                    // a fixed message before redaction.
                    WriteText(zip, "renderer.log", RedactText(
                        string.IsNullOrWhiteSpace(request.RendererSummary)
                            ? "Renderer status is unavailable."
                            : request.RendererSummary));
                    WriteText(zip, "settings.json", BuildSettingsJson());
                    // A null summary produces an empty entry, because RedactText returns an empty
                    // string for null.
                    WriteText(zip, "system_summary.txt", RedactText(request.SystemSummary));
                    WriteText(zip, "support_summary.txt", RedactText(request.SupportSummary));

                    // The newest layout CSV is included only on request, and it is absent from the
                    // package when no matching file exists.
                    if (request.IncludeOptionalDiagnostics)
                    {
                        AddLatestCsv(zip, "BrasaZoLayoutDiagnostics_*.csv", "layout_diagnostics.csv");
                    }
                }

                // Runs after both using blocks have disposed, so the zip's central directory is
                // written and the file is closed before the rename.
                File.Move(temporaryPath, outputPath);
                return outputPath;
            }
            catch
            {
                try
                {
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch
                {
                    // Preserve the original package creation failure.
                }

                // A bare throw keeps the original exception and stack trace even if the cleanup
                // above failed.
                throw;
            }
        }

        /// <summary>
        /// Second-resolution UTC names collide on fast repeats, so an ordinal is added starting at
        /// 2. Example: BrasaZo_Diagnostics_20240101_120000_2.zip. An existing ".tmp" also blocks a
        /// name.
        /// </summary>
        private static string UniquePackagePath()
        {
            string baseName = "BrasaZo_Diagnostics_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            string result = Path.Combine(StandaloneAppPaths.LogsDirectory, baseName + ".zip");
            int ordinal = 2;
            // The ordinal keeps increasing until a name is found for which neither the zip nor its
            // .tmp file exists.
            while (File.Exists(result) || File.Exists(result + ".tmp"))
            {
                result = Path.Combine(StandaloneAppPaths.LogsDirectory, baseName + "_" + ordinal.ToString() + ".zip");
                ordinal++;
            }

            return result;
        }

        private static string BuildVersionText()
        {
            StringBuilder text = new StringBuilder(256);
            text.AppendLine("BrasaZo");
            text.AppendLine("Version: " + ProductIdentity.Version);
            text.AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription);
            text.AppendLine("Architecture: " + RuntimeInformation.ProcessArchitecture);
            text.AppendLine("Exported UTC: " + DateTime.UtcNow.ToString("O"));
            return text.ToString();
        }

        /// <summary>
        /// Writes one key=value block per exception, with the stack trace between begin and end
        /// markers. Each loader exception of a ReflectionTypeLoadException and each inner exception
        /// of an AggregateException is written one level deeper. An aggregate with inner exceptions
        /// returns after its loop, so its InnerException, which is the first of them, is not
        /// written a second time.
        /// </summary>
        private static void AppendException(StringBuilder text, Exception ex, int depth)
        {
            if (ex == null)
            {
                // A null at the top writes 'exception=null'. A null deeper down, such as a null
                // entry in LoaderExceptions, writes nothing.
                if (depth == 0) text.AppendLine("exception=null");
                return;
            }

            // The prefix depends only on depth, so siblings share it and the surrounding markers
            // tell them apart. Example: the second loader exception of the top exception appears
            // between 'exception.loaderException[1].begin' and '.end' with prefix 'inner[1]'.
            string prefix = depth == 0 ? "exception" : "inner[" + depth.ToString() + "]";
            text.AppendLine(prefix + ".type=" + ex.GetType().FullName);
            text.AppendLine(prefix + ".message=" + Clean(ex.Message));
            // HResult is printed as eight hex digits of its two's-complement form. Example:
            // -2147024894 prints as 0x80070002.
            text.AppendLine(prefix + ".hresult=0x" + ex.HResult.ToString("X8"));
            text.AppendLine(prefix + ".source=" + Clean(ex.Source));
            text.AppendLine(prefix + ".targetSite=" + Clean(ex.TargetSite == null ? null : ex.TargetSite.ToString()));
            text.AppendLine(prefix + ".stackTrace.begin");
            text.AppendLine(string.IsNullOrWhiteSpace(ex.StackTrace) ? "<no stack trace>" : ex.StackTrace);
            text.AppendLine(prefix + ".stackTrace.end");

            ReflectionTypeLoadException typeLoad = ex as ReflectionTypeLoadException;
            if (typeLoad != null && typeLoad.LoaderExceptions != null)
            {
                for (int i = 0; i < typeLoad.LoaderExceptions.Length; i++)
                {
                    text.AppendLine(prefix + ".loaderException[" + i.ToString() + "].begin");
                    AppendException(text, typeLoad.LoaderExceptions[i], depth + 1);
                    text.AppendLine(prefix + ".loaderException[" + i.ToString() + "].end");
                }
            }

            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions != null && aggregate.InnerExceptions.Count > 0)
            {
                for (int i = 0; i < aggregate.InnerExceptions.Count; i++)
                {
                    text.AppendLine(prefix + ".aggregateInner[" + i.ToString() + "].begin");
                    AppendException(text, aggregate.InnerExceptions[i], depth + 1);
                    text.AppendLine(prefix + ".aggregateInner[" + i.ToString() + "].end");
                }
                return;
            }

            if (ex.InnerException != null)
            {
                AppendException(text, ex.InnerException, depth + 1);
            }
        }

        /// <summary>
        /// Walks down the chain, taking the first inner exception of any aggregate, and returns the
        /// exception that has no inner exception. Example: an AggregateException wrapping a
        /// TargetInvocationException that wraps an IOException yields the IOException. A null input
        /// returns null.
        /// </summary>
        private static Exception RootException(Exception ex)
        {
            Exception current = ex;
            while (current != null)
            {
                AggregateException aggregate = current as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions != null && aggregate.InnerExceptions.Count > 0)
                {
                    current = aggregate.InnerExceptions[0];
                    continue;
                }
                if (current.InnerException == null)
                {
                    return current;
                }
                current = current.InnerException;
            }
            return ex;
        }

        private static string BuildMode()
        {
            return "Release";
        }

        /// <summary>
        /// Candidates are checked in order: a Native subfolder of the application base directory,
        /// the base directory itself, then a Native folder under the user's Documents.
        /// </summary>
        private static string ResolveNativeDllPath()
        {
            string[] candidates =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Native", "BrasaZoRenderer.dll"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrasaZoRenderer.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaZo", "Native", "BrasaZoRenderer.dll")
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return candidates.Length == 0 ? "BrasaZoRenderer.dll" : candidates[0];
        }

        /// <summary>
        /// Uses the log's tail, or the fallback line when the file is missing. A non-blank current
        /// status is then appended under its own heading after a blank line. The result is redacted
        /// as a whole, so the status text is scrubbed as well. Example: a log ending without a
        /// newline gets one, then a blank line, then '--- Current status ---'.
        /// </summary>
        private static string ComposeLog(string path, string fallback, string current)
        {
            StringBuilder text = new StringBuilder();
            if (File.Exists(path))
            {
                text.Append(ReadTextTail(path, MaxLogBytes, false));
            }
            else
            {
                text.AppendLine(fallback);
            }

            if (!string.IsNullOrWhiteSpace(current))
            {
                if (text.Length > 0 && !EndsWithLineBreak(text))
                {
                    text.AppendLine();
                }
                text.AppendLine();
                text.AppendLine("--- Current status ---");
                text.Append(current.Trim());
                text.AppendLine();
            }

            return RedactText(text.ToString());
        }

        private static bool EndsWithLineBreak(StringBuilder text)
        {
            return text.Length > 0 && (text[text.Length - 1] == '\n' || text[text.Length - 1] == '\r');
        }

        /// <summary>
        /// Picks the matching top-level file with the newest last-write time. When there is no logs
        /// folder or no match, the entry is left out.
        /// </summary>
        private static void AddLatestCsv(ZipArchive zip, string pattern, string entryName)
        {
            if (!Directory.Exists(StandaloneAppPaths.LogsDirectory))
            {
                return;
            }
            string path = Directory.GetFiles(StandaloneAppPaths.LogsDirectory, pattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            WriteText(zip, entryName, RedactText(ReadTextTail(path, MaxCsvBytes, true)));
        }

        /// <summary>
        /// Returns the whole file when it fits within maxBytes. Otherwise it seeks to length minus
        /// maxBytes, drops the partial line there, and puts the optional header and an omission
        /// note before the kept tail. Example: a 3,000,000-byte CSV with a 2 MiB limit starts
        /// reading at byte 902,848. Both streams allow other writers and deletion, so logs that are
        /// still being appended or rotated can be read.
        /// </summary>
        private static string ReadTextTail(string path, int maxBytes, bool preserveHeader)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return string.Empty;
            }

            string header = null;
            if (preserveHeader)
            {
                // The header is read through a separate stream from the start of the file, because
                // the tail stream may begin far past it.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
                {
                    header = reader.ReadLine();
                }
            }

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long start = Math.Max(0, stream.Length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
                {
                    // After a seek the first line is almost always partial, so it is discarded.
                    if (start > 0) reader.ReadLine();
                    string tail = reader.ReadToEnd();
                    // When the whole file was read, the header is already its first line and is
                    // not added again.
                    if (start <= 0) return tail;
                    StringBuilder result = new StringBuilder(tail.Length + (header == null ? 80 : header.Length + 96));
                    if (!string.IsNullOrEmpty(header)) result.AppendLine(header);
                    result.AppendLine("# Earlier diagnostic rows were omitted from this support package.");
                    result.Append(tail);
                    return result.ToString();
                }
            }
        }

        /// <summary>
        /// Ordinal sorted dictionaries keep file and key order the same from export to export.
        /// Settings files that do not exist are left out of the 'settings' object.
        /// </summary>
        private static string BuildSettingsJson()
        {
            SortedDictionary<string, SortedDictionary<string, string>> files = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
            AddSettingsFile(files, "OverlaySettings.ini");
            AddSettingsFile(files, "OverlaySettings.2D.ini");
            AddSettingsFile(files, "OverlaySettings.3D.ini");
            AddSettingsFile(files, "DockWindowLayout.ini");

            SortedDictionary<string, object> root = new SortedDictionary<string, object>(StringComparer.Ordinal);
            root["exportedUtc"] = DateTime.UtcNow.ToString("O");
            root["format"] = "Redacted BrasaZo settings snapshot";
            root["settings"] = files;
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            return JsonSerializer.Serialize(root, options);
        }

        /// <summary>
        /// Reads the file as key=value lines. Lines with no '=' or starting with '=' are skipped,
        /// such as blank lines or section headers. The key is trimmed but the value is kept as is.
        /// A repeated key keeps its last value. Sensitive keys are fully masked, and other values
        /// still pass through RedactText.
        /// </summary>
        private static void AddSettingsFile(IDictionary<string, SortedDictionary<string, string>> output, string fileName)
        {
            string path = Path.Combine(StandaloneAppPaths.SettingsDirectory, fileName);
            if (!File.Exists(path))
            {
                return;
            }

            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1);
                    values[key] = IsSensitiveKey(key) ? "[REDACTED]" : RedactText(value);
                }
            }
            output[fileName] = values;
        }

        /// <summary>
        /// Removes hyphens and underscores, lowercases the key, then looks for any marker as a
        /// substring. Example: 'Api_Key' becomes 'apikey' and matches, and 'LicenseServerUrl'
        /// contains 'license', so it is masked too.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            string normalized = (key ?? string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            string[] sensitiveMarkers =
            {
                "license", "token", "secret", "password", "authorization",
                "apikey", "payment", "cardnumber", "email", "deviceid", "machineid"
            };
            for (int i = 0; i < sensitiveMarkers.Length; i++)
            {
                if (normalized.Contains(sensitiveMarkers[i])) return true;
            }

            return false;
        }

        /// <summary>
        /// Tokens are replaced first, then key assignments, then email addresses.
        /// LocalApplicationData is replaced before UserProfile, so a path under it becomes
        /// %LOCALAPPDATA% instead of %USERPROFILE% followed by the rest. Folder paths are replaced
        /// before the bare machine and user names, so a whole path is swapped out rather than just
        /// the name inside it.
        /// </summary>
        private static string RedactText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string result = EntitlementRegex.Replace(value, "[REDACTED_ENTITLEMENT]");
            result = SensitiveAssignmentRegex.Replace(result, match => match.Groups[1].Value + "=[REDACTED]");
            result = EmailRegex.Replace(result, "[REDACTED_EMAIL]");
            result = ReplaceIdentity(result, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%");
            result = ReplaceIdentity(result, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
            result = ReplaceIdentity(result, Environment.MachineName, "[MACHINE]");
            result = ReplaceIdentity(result, Environment.UserName, "[USER]");
            return result;
        }

        /// <summary>
        /// Matching ignores case. A blank value is skipped because string.Replace rejects an empty
        /// search string.
        /// </summary>
        private static string ReplaceIdentity(string text, string value, string replacement)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(value))
            {
                return text;
            }
            return text.Replace(value, replacement, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each entry is UTF-8 without a byte order mark, and null is written as empty text.
        /// Disposing the writer closes the entry stream before the next CreateEntry, which a zip in
        /// create mode requires.
        /// </summary>
        private static void WriteText(ZipArchive zip, string name, string value)
        {
            using (Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Maps a blank value to 'n/a', turns tabs and line breaks into spaces, then trims. This
        /// keeps every tab-separated log line a single record; for example, ' a\tb\n' becomes 'a
        /// b'.
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "n/a" : value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
