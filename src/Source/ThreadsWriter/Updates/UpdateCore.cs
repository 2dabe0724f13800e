/*
 * Checks a signed update manifest, unpacks and verifies a release ZIP against it, and swaps
 * program files into an install folder with a backup and rollback. Verify checks the RSA signature
 * over the raw payload before parsing it, and Validate enforces the manifest's shape; Extract,
 * Apply and Restore each call Validate again instead of relying on their caller. Every path taken
 * from the manifest or the ZIP goes through Child, which applies SafeRelative's allow-list, keeps
 * the result under its root and rejects reparse points. Files are staged under a unique name and
 * committed through CommitLocal, which confirms the final content by SHA-256. Apply records which
 * files already existed in old-files.json so Restore can undo an applied update later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ThreadsWriter.Updates
{
    /// <summary>
    /// Lower-case public fields map directly to JSON keys through JavaScriptSerializer; both values
    /// are base64 text decoded in Verify.
    /// </summary>
    public sealed class UpdateEnvelope { public string payload = "", signature = ""; }
    /// <summary>
    /// Validate requires sha256 to be 64 hex digits and bytes to be between 0 and MaxZip.
    /// </summary>
    public sealed class UpdateFile { public string path = "", sha256 = ""; public long bytes; }
    /// <summary>
    /// The top-level sha256 and bytes describe the downloaded ZIP, while files lists every program
    /// file inside it.
    /// </summary>
    public sealed class UpdateManifest
    {
        public int schema = 1; public string version = "", url = "", sha256 = "", notes = "";
        public long bytes; public UpdateFile[] files = new UpdateFile[0];
    }
    /// <summary>
    /// Read from request.json by the helper; an empty oldExeHash means no program executable may
    /// exist yet, and parentStarted must equal the parent's UTC start time in round-trip ("o")
    /// form.
    /// </summary>
    public sealed class UpdateRequest
    {
        public string installDir = "", oldExeHash = "", parentStarted = "";
        public int parentPid; public bool verifyOnly;
    }
    /// <summary>
    /// Serialized as the helper's result.json; the helper sets status to "applied" or "failed".
    /// </summary>
    public sealed class UpdateReceipt { public string status = "", version = "", message = "", at = ""; }

    public static class UpdateCore
    {
        /// <summary>
        /// The 262144-character cap matches the byte limit Verify places on the envelope.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
        /// <summary>
        /// MaxZip limits the download and each single file; MaxExpanded limits the sum of all file
        /// sizes in a manifest.
        /// </summary>
        public const long MaxZip = 64L * 1024 * 1024, MaxExpanded = 256L * 1024 * 1024;

        /// <summary>
        /// Returns upper-case hex without dashes; manifest hashes are compared ignoring case, but
        /// CommitLocal and the helper compare Hash results exactly.
        /// </summary>
        public static string Hash(string file)
        {
            using (var hash = SHA256.Create()) using (var stream = File.OpenRead(file))
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// File.Replace is called with a null backup name, so no backup copy of the old target is
        /// kept here.
        /// </summary>
        static Action<string, string> replaceOperation = (source, target) => File.Replace(source, target, null);
        /// <summary>
        /// Success is judged by content: the hash is taken before the move because source may no
        /// longer exist afterwards.
        /// </summary>
        static void CommitLocal(string source, string target)
        {
            var expected = Hash(source);
            // The loop ends only through break or a throw.
            for (var attempt = 0; ; attempt++) try
            {
                if (File.Exists(target)) replaceOperation(source, target);
                else File.Move(source, target);
                break;
            }
            catch (IOException exception)
            {
                // When the operation threw but target already holds the expected bytes, the commit
                // counts as done.
                if (File.Exists(target) && Hash(target) == expected) break;
                // The low 16 bits of HResult carry the Windows error code.
                var code = exception.HResult & 0xffff;
                // These two codes are retried up to five times with waits of 100, 200, 300, 400
                // and 500 ms, so at most 1.5 s of sleeping before falling through.
                if ((code == 32 || code == 33) && attempt < 5) { Thread.Sleep(100 * (attempt + 1)); continue; }
                // For this set of codes, while source still exists, the move is replaced by a copy
                // that is flushed to disk and then re-hashed.
                if (new[] { 1, 17, 50, 1175, 1176, 1177 }.Contains(code) && File.Exists(source))
                {
                    File.Copy(source, target, true);
                    using (var copied = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read)) copied.Flush(true);
                    if (Hash(target) != expected) throw new IOException("교체한 파일의 검증에 실패했어요: " + Path.GetFileName(target));
                    break;
                }
                // Any other error ends with an exception that includes the Windows code and the
                // original message.
                throw new IOException("프로그램 파일 교체 실패: " + Path.GetFileName(target) + " (Windows " + code + "). " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark to a uniquely named .tmp beside path, then
        /// commits it; the finally removes the temp file whether the commit moved it away or
        /// failed.
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, text, new UTF8Encoding(false)); CommitLocal(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Staging next to target keeps the final step a move or replace inside one folder; the
        /// copy is hash-checked against source before commit.
        /// </summary>
        public static void InstallFile(string source, string target)
        {
            var staged = target + "." + Guid.NewGuid().ToString("N") + ".new";
            try
            {
                // Overwrite is off, so an existing file with the generated name makes the copy
                // fail.
                File.Copy(source, staged, false);
                if (Hash(staged) != Hash(source)) throw new IOException("설치 준비 파일 검증 실패: " + Path.GetFileName(target));
                CommitLocal(staged, target);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; null is treated as empty and rejected.
        /// </summary>
        public static bool IsHash(string text) { return Regex.IsMatch(text ?? "", "^[A-Fa-f0-9]{64}$"); }
        public static Version VersionOf(string text)
        {
            Version parsed;
            if (!Regex.IsMatch(text ?? "", @"^1\.\d{1,5}(?:\.\d{1,5})?$") || !Version.TryParse(text, out parsed)) throw new Exception("업데이트 버전 형식이 올바르지 않아요.");
            return parsed;
        }
        public static string ReleaseUrl(string version, string filename)
        {
            // Checking the version first keeps arbitrary text out of the built URL.
            VersionOf(version);
            return "https://release-host.example/releases/" + version + "/" + filename;
        }

        /// <summary>
        /// Requires a forward-slash relative path of at most 180 characters with no empty, "." or
        /// ".." segments, no segment ending in a dot or space, no control characters and no
        /// reserved device names with or without an extension. It must then equal one of the listed
        /// root files or start with an allowed folder prefix, both compared case-sensitively:
        /// "web/app.js" passes, "web/../x" and "Web/app.js" throw.
        /// </summary>
        public static void SafeRelative(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 180 || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") ||
                name.Split('/').Any(x => x == "" || x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ") || x.Any(c => c < 32) ||
                Regex.IsMatch(x, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)))
                throw new Exception("허용되지 않은 업데이트 파일 경로예요.");
            var folders = new[] { "web/", "third-party/", "예시/" };
            var rootFiles = new[] { "ThreadsWriter.exe", "ThreadsWriter.exe.config", "UpdaterHelper.exe", "UpdaterHelper.exe.config",
                "aside-product.js", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll",
                "사용안내.md", "처음사용하기.txt", "텔레그램 사용안내.md", "업데이트 사용안내.md" };
            if (!rootFiles.Contains(name) && !folders.Any(folder => name.StartsWith(folder, StringComparison.Ordinal)))
                throw new Exception("프로그램 파일 외에는 업데이트로 덮어쓸 수 없어요: " + name);
        }

        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing entry is a
        /// reparse point; missing parts are skipped, so it works before the target exists.
        /// </summary>
        public static void NoLinks(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if (Directory.Exists(current) || File.Exists(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("연결된 폴더에는 업데이트할 수 없어요.");
        }

        public static string Child(string root, string relative)
        {
            SafeRelative(relative);
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The root plus a trailing separator stops a sibling such as "root2" from matching a
            // root of "root".
            if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("업데이트 폴더 밖 경로예요.");
            NoLinks(path); return path;
        }

        /// <summary>
        /// A null publicKey selects the built-in key.
        /// </summary>
        public static UpdateManifest Verify(string envelope, string publicKey = null)
        {
            // The limit counts UTF-8 bytes, so multi-byte text reaches it with fewer characters.
            if (envelope == null || Encoding.UTF8.GetByteCount(envelope) > 262144) throw new Exception("업데이트 정보가 너무 커요.");
            var item = Json.Deserialize<UpdateEnvelope>(envelope);
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(item.payload); signature = Convert.FromBase64String(item.signature); }
            catch { throw new Exception("업데이트 서명 형식이 올바르지 않아요."); }
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey ?? "<RSAKeyValue><Modulus>0/qrA6UwhyX2BreyGOLYjsCUb+nz3haEGVbIE0LQmgyQIWvZqE6cDGCEL7yZZNJQZolKV7DPhvx416UfxLfrP8zXw6MaDmj9HIPyFotNj/0+od1fKSQaG5uQsDVb/RjpMssOkK9qXXP0yV2QBzrojiau/gwL5IefTNLesGGYnmkRxTelj5SWskPA3JJbs+Z25zvIE6CaUpqQOsOtPyIXcMr4YNPmnBorP+S+lS7MSvqr2OfxGaDYK01X1PykLR3Zr+zFrCUsg3ZHJpFonKsEklWDbHyHszStG0xZHyRx+/UaQJPt3N0T09dplVS91lqxcCPPWM2aSqFNrQK5Dh3sz2kDLBou8hpfK2GXi56XJXEytZgg5/fOqSTrD9qx4fcApsVP8FXsIkbALiZuK1912paLxyiKDjHPS+oRUzsyv3fHvDkQZeTOK/L0h+k/LvZAjP/3SljToHwd2q6flPIVT3uWvfpp5yiSe00JJFW6D+bmsE8KjsgjITvya5e3FNXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // The signature covers the SHA-256 of the exact payload bytes, so the manifest
                // JSON is parsed only after this passes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("배포자 서명이 일치하지 않아 업데이트를 중단했어요.");
            }
            var manifest = Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(payload));
            Validate(manifest);
            return manifest;
        }

        public static void Validate(UpdateManifest m)
        {
            // Besides the URL and hash checks, the ZIP size must be 1..MaxZip, notes at most 6000
            // characters and the file count 5..250.
            if (m == null || m.schema != 1 || m.url != ReleaseUrl(m.version, "geulgongbang-update.zip") || !IsHash(m.sha256) ||
                m.bytes < 1 || m.bytes > MaxZip || m.notes == null || m.notes.Length > 6000 || m.files == null || m.files.Length < 5 || m.files.Length > 250)
                throw new Exception("업데이트 정보가 올바르지 않아요.");
            // Paths must be unique ignoring case, so "Web/a" and "web/a" would count as
            // duplicates.
            long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in m.files)
            {
                if (f == null) throw new Exception("파일 정보 누락");
                SafeRelative(f.path); if (!names.Add(f.path) || !IsHash(f.sha256) || f.bytes < 0 || f.bytes > MaxZip) throw new Exception("업데이트 파일 정보가 올바르지 않아요.");
                // At most 250 files of at most MaxZip each, so the total cannot overflow a long.
                total += f.bytes;
            }
            // The four required program files must be listed, and the declared sizes must add up
            // to at most MaxExpanded.
            if (total > MaxExpanded || !new[] { "ThreadsWriter.exe", "ThreadsWriter.exe.config", "UpdaterHelper.exe", "web/index.html" }.All(names.Contains))
                throw new Exception("필수 프로그램 파일이 없어요.");
        }

        public static void Extract(string zip, string destination, UpdateManifest m)
        {
            // Length and hash of the ZIP are checked first; the destination must be missing or
            // empty.
            Validate(m); NoLinks(zip); NoLinks(destination);
            if (new FileInfo(zip).Length != m.bytes || !Hash(zip).Equals(m.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("다운로드 파일 검증에 실패했어요.");
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new Exception("새 준비 폴더가 필요해요.");
            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every entry is checked before any byte is written, so a bad archive leaves
                // nothing extracted.
                foreach (var entry in archive.Entries)
                {
                    // Folder entries are refused; parent folders are created from file paths
                    // instead.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) throw new Exception("배포 ZIP에는 파일만 포함해야 해요.");
                    SafeRelative(entry.FullName);
                    // Entries match manifest paths case-sensitively, while duplicates are detected
                    // ignoring case.
                    var expected = m.files.SingleOrDefault(x => x.path == entry.FullName);
                    // The high 16 bits hold the Unix file-type bits, where 0xA000 marks a symbolic
                    // link.
                    var attrs = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (expected == null || !names.Add(entry.FullName) || entry.Length != expected.bytes || attrs == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
                        throw new Exception("ZIP 파일 목록이 서명 정보와 달라요.");
                }
                // Together with the per-entry checks, this makes the set of entries equal the
                // manifest's file set.
                if (names.Count != m.files.Length) throw new Exception("업데이트 파일이 누락됐어요.");
                Directory.CreateDirectory(destination);
                foreach (var entry in archive.Entries)
                {
                    var output = Child(destination, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (var input = entry.Open())
                    using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920]; long written = 0; int count;
                        // Counting written bytes stops output beyond the entry's declared length.
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { written += count; if (written > entry.Length) throw new Exception("ZIP 크기 초과"); target.Write(buffer, 0, count); }
                    }
                }
            }
            VerifyFiles(destination, m);
        }
        /// <summary>
        /// Checks every manifest file's presence, length and hash under root; extra files under
        /// root are not looked at.
        /// </summary>
        public static void VerifyFiles(string root, UpdateManifest m)
        {
            foreach (var file in m.files)
            {
                var path = Child(root, file.path);
                if (!File.Exists(path) || new FileInfo(path).Length != file.bytes || !Hash(path).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("프로그램 파일 검증에 실패했어요: " + file.path);
            }
        }

        /// <summary>
        /// afterReplace, if given, receives each relative path right after that file is installed.
        /// </summary>
        public static void Apply(string staged, string install, string backup, UpdateManifest m, Action<string> afterReplace = null)
        {
            Validate(m); NoLinks(install); NoLinks(backup); VerifyFiles(staged, m);
            var installFull = Path.GetFullPath(install).TrimEnd('\\'); var stagedFull = Path.GetFullPath(staged).TrimEnd('\\'); var backupFull = Path.GetFullPath(backup).TrimEnd('\\');
            // Comparisons use backslash-separated full paths, so the install, staged and backup
            // folders may neither match nor contain one another.
            if (installFull == stagedFull || installFull == backupFull || stagedFull.StartsWith(installFull + "\\", StringComparison.OrdinalIgnoreCase) ||
                backupFull.StartsWith(installFull + "\\", StringComparison.OrdinalIgnoreCase) || installFull.StartsWith(stagedFull + "\\", StringComparison.OrdinalIgnoreCase) ||
                installFull.StartsWith(backupFull + "\\", StringComparison.OrdinalIgnoreCase)) throw new Exception("업데이트 준비 폴더가 설치 폴더와 겹쳐요.");
            // An empty backup folder ensures old-files.json and the copies describe only this run.
            if (Directory.Exists(backup) && Directory.EnumerateFileSystemEntries(backup).Any()) throw new Exception("새 복구 폴더가 필요해요.");
            // Validates every target path in both folders before any file is touched.
            foreach (var f in m.files) { Child(install, f.path); Child(backup, f.path); }
            Directory.CreateDirectory(install); Directory.CreateDirectory(backup);
            var replaced = new List<UpdateFile>();
            var existed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in m.files)
                {
                    var current = Child(install, f.path); var old = Child(backup, f.path);
                    // Copy without overwrite: the backup folder was required to be empty.
                    if (File.Exists(current)) { Directory.CreateDirectory(Path.GetDirectoryName(old)); File.Copy(current, old); existed.Add(f.path); }
                }
                // Restore relies on this list to tell files to copy back from files to delete.
                Write(Path.Combine(backup, "old-files.json"), Json.Serialize(existed.ToArray()));
                foreach (var f in m.files)
                {
                    // A file is recorded before InstallFile so a failure midway through it is
                    // rolled back too.
                    var current = Child(install, f.path); Directory.CreateDirectory(Path.GetDirectoryName(current)); replaced.Add(f);
                    InstallFile(Child(staged, f.path), current);
                    if (afterReplace != null) afterReplace(f.path);
                }
                VerifyFiles(install, m);
            }
            catch (Exception error)
            {
                var errors = new List<string>();
                // Rolls back in reverse order; restore errors are collected so every recorded file
                // is still attempted.
                foreach (var f in replaced.AsEnumerable().Reverse()) try
                {
                    var current = Child(install, f.path);
                    if (existed.Contains(f.path)) File.Copy(Child(backup, f.path), current, true);
                    else if (File.Exists(current)) File.Delete(current);
                }
                catch (Exception restore) { errors.Add(restore.Message); }
                // When some files could not be restored, the message names the backup folder.
                if (errors.Count > 0) throw new Exception("업데이트 실패 · 일부 프로그램 파일 수동 복구 필요. 복구 폴더: " + backup + " · " + error.Message);
                throw new Exception("업데이트 실패 · 이전 프로그램으로 복구했어요. " + error.Message, error);
            }
        }

        /// <summary>
        /// Undoes an Apply that returned successfully; old-files.json may list only manifest paths,
        /// and manifest files missing from it are deleted from install.
        /// </summary>
        public static void Restore(string install, string backup, UpdateManifest m)
        {
            Validate(m); NoLinks(install); NoLinks(backup);
            var existed = Json.Deserialize<string[]>(File.ReadAllText(Path.Combine(backup, "old-files.json")));
            if (existed == null || existed.Any(x => !m.files.Any(f => f.path == x))) throw new Exception("복구 목록 형식 오류");
            foreach (var f in m.files)
            {
                var current = Child(install, f.path);
                if (existed.Contains(f.path)) File.Copy(Child(backup, f.path), current, true);
                else if (File.Exists(current)) File.Delete(current);
            }
        }
    }
}
