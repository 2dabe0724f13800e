/*
 * Tests the update pipeline end to end: signing and verifying a manifest envelope, validating
 * manifests and file paths, extracting a zip into a staging folder, applying it over an install
 * folder with a backup, restoring, and the helper executable's refusal of a foreign signature.
 * Each test builds a throwaway Update fixture under a unique temp folder. The fixture zips a fixed
 * file set, derives a matching manifest and signs it with a key made for this run. Its Dispose
 * removes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ThreadsWriter.Updates;
using Xunit;

public class UpdateTests
{
    sealed class Update : IDisposable
    {
        /// <summary>
        /// A fresh 2048-bit key per test run, not saved to a key container, so it can never match
        /// the key built into the updater.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        /// <summary>
        /// Passing false exports only the public half, which is all Verify needs.
        /// </summary>
        public static readonly string PublicKey = Key.ToXmlString(false);
        public readonly string Root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        public string Zip { get { return Path.Combine(Root, "geulgongbang-update.zip"); } }
        public string Package { get { return Path.Combine(Root, "package"); } }
        public string Install { get { return Path.Combine(Root, "install"); } }
        public string Backup { get { return Path.Combine(Root, "backup"); } }
        /// <summary>
        /// Five program files; the required-file check in the validation test depends on
        /// web/index.html being one of them.
        /// </summary>
        public readonly Dictionary<string, string> Files = new Dictionary<string, string> {
            { "ThreadsWriter.exe", "new exe" }, { "ThreadsWriter.exe.config", "<configuration />" }, { "UpdaterHelper.exe", "helper" },
            { "web/index.html", "<html></html>" }, { "web/app.js", "start();" } };

        // Zips the files plus any stray entries; the manifest lists only the files.
        public UpdateManifest Manifest(params string[] stray)
        {
            Directory.CreateDirectory(Root);
            // Stray names go into the zip but not the manifest, so the zip listing and the signed
            // file list disagree.
            using (var archive = new ZipArchive(File.Create(Zip), ZipArchiveMode.Create))
                foreach (var name in Files.Keys.Concat(stray))
                    using (var entry = archive.CreateEntry(name).Open()) { var bytes = Bytes(name); entry.Write(bytes, 0, bytes.Length); }
            // Per-file hashes are uppercase hex with the dashes from BitConverter.ToString
            // removed; the zip's own hash comes from UpdateCore.Hash.
            using (var sha = SHA256.Create())
                return new UpdateManifest {
                    version = "1.2.3", url = UpdateCore.ReleaseUrl("1.2.3", "geulgongbang-update.zip"), sha256 = UpdateCore.Hash(Zip), bytes = new FileInfo(Zip).Length,
                    files = Files.Keys.Select(name => new UpdateFile { path = name, bytes = Bytes(name).Length, sha256 = BitConverter.ToString(sha.ComputeHash(Bytes(name))).Replace("-", "") }).ToArray() };
        }
        /// <summary>
        /// Any name outside Files, meaning a stray entry, gets the fixed content "stray".
        /// </summary>
        byte[] Bytes(string name) { string text; return Encoding.UTF8.GetBytes(Files.TryGetValue(name, out text) ? text : "stray"); }

        public string Sign(UpdateManifest manifest)
        {
            // The signature covers these exact payload bytes, which travel base64-encoded so they
            // reach Verify byte for byte.
            var payload = Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(manifest));
            return UpdateCore.Json.Serialize(new UpdateEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Key.SignData(payload, "SHA256")) });
        }

        // A staged package and an install folder that holds an old ThreadsWriter.exe.
        public UpdateManifest Prepared()
        {
            var manifest = Manifest();
            // Extract needs a fresh folder, so Prepared can stage a given fixture only once.
            UpdateCore.Extract(Zip, Package, manifest);
            Directory.CreateDirectory(Install);
            File.WriteAllText(Path.Combine(Install, "ThreadsWriter.exe"), "old exe");
            return manifest;
        }
        /// <summary>
        /// Returns bare file names with directories flattened, so web files show as index.html and
        /// app.js.
        /// </summary>
        public string[] Installed() { return Directory.GetFiles(Install, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray(); }

        /// <summary>
        /// A leftover locked file must not fail the test, so delete errors of type IOException are
        /// ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }

    /// <summary>
    /// Assert.Throws matches the exact type Exception, not subclasses; StartsWith lets the refusal
    /// carry appended detail such as a path or an inner error.
    /// </summary>
    static void Refused(string message, Action action) { Assert.StartsWith(message, Assert.Throws<Exception>(action).Message); }

    [Fact]
    public void VerifyAcceptsOnlyTheSigningKeyAndAnUntouchedPayload()
    {
        using (var update = new Update())
        {
            var manifest = update.Manifest(); var envelope = update.Sign(manifest);
            // The key that signed the envelope accepts it.
            Assert.Equal("1.2.3", UpdateCore.Verify(envelope, Update.PublicKey).version);
            // Without a key argument Verify uses its own key, which differs from the test key, so
            // the envelope is refused.
            Refused("배포자 서명이 일치하지 않아 업데이트를 중단했어요.", () => UpdateCore.Verify(envelope));
            var changed = UpdateCore.Json.Deserialize<UpdateEnvelope>(envelope);
            manifest.notes = "changed";
            // Keeps the old signature but swaps in a payload with edited notes, so the signature
            // no longer covers the bytes.
            changed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(manifest)));
            Refused("배포자 서명이 일치하지 않아 업데이트를 중단했어요.", () => UpdateCore.Verify(UpdateCore.Json.Serialize(changed), Update.PublicKey));
        }
    }

    [Fact]
    public void ValidateAndSafeRelativeRefuseBadManifestsAndPaths()
    {
        using (var update = new Update())
        {
            var manifest = update.Manifest();
            // A two-part version is rejected.
            manifest.version = "2.0";
            Refused("업데이트 버전 형식이 올바르지 않아요.", () => UpdateCore.Validate(manifest));
            // A URL outside the release location is rejected even when the version is valid.
            manifest.version = "1.2.3"; manifest.url = "https://elsewhere.example/geulgongbang-update.zip";
            Refused("업데이트 정보가 올바르지 않아요.", () => UpdateCore.Validate(manifest));
            // Restores a valid URL, then renames a required file so that only the missing-file
            // rule can fire.
            manifest.url = UpdateCore.ReleaseUrl("1.2.3", "geulgongbang-update.zip"); manifest.files.Single(f => f.path == "web/index.html").path = "web/main.html";
            Refused("필수 프로그램 파일이 없어요.", () => UpdateCore.Validate(manifest));
            // Parent traversal, a backslash separator, a drive-relative path and a reserved device
            // name are each refused.
            foreach (var path in new[] { "../x", "web\\x", "C:x", "CON" })
                Refused("허용되지 않은 업데이트 파일 경로예요.", () => UpdateCore.SafeRelative(path));
            // A well-formed path that is not a program file gets a different refusal, with the
            // path appended.
            Refused("프로그램 파일 외에는 업데이트로 덮어쓸 수 없어요: notes.txt", () => UpdateCore.SafeRelative("notes.txt"));
        }
    }

    [Fact]
    public void ExtractUnpacksTheSignedZipAndRefusesStrayEntriesOrAUsedFolder()
    {
        using (var update = new Update())
        {
            var manifest = update.Manifest();
            UpdateCore.Extract(update.Zip, update.Package, manifest);
            foreach (var file in update.Files) Assert.Equal(file.Value, File.ReadAllText(Path.Combine(update.Package, file.Key)));
            // The package folder now has content, so a second extract into it is refused.
            Refused("새 준비 폴더가 필요해요.", () => UpdateCore.Extract(update.Zip, update.Package, manifest));
            // Rewrites the zip with one extra entry the manifest omits; the new folder rules out
            // the used-folder refusal.
            var stray = update.Manifest("web/stray.js");
            Refused("ZIP 파일 목록이 서명 정보와 달라요.", () => UpdateCore.Extract(update.Zip, Path.Combine(update.Root, "other"), stray));
        }
    }

    [Fact]
    public void ApplyKeepsTheOldProgramAndRestorePutsItBack()
    {
        using (var update = new Update())
        {
            var manifest = update.Prepared();
            // Overwrites the old exe and adds the other four files, keeping a backup.
            UpdateCore.Apply(update.Package, update.Install, update.Backup, manifest);
            foreach (var file in update.Files) Assert.Equal(file.Value, File.ReadAllText(Path.Combine(update.Install, file.Key)));
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(update.Backup, "ThreadsWriter.exe")));
            // old-files.json lists only the files that existed before Apply, here the single old
            // exe.
            Assert.Equal(new[] { "ThreadsWriter.exe" }, UpdateCore.Json.Deserialize<string[]>(File.ReadAllText(Path.Combine(update.Backup, "old-files.json"))));
            // Restore removes files the update added and returns the backed-up exe, leaving the
            // install as it was.
            UpdateCore.Restore(update.Install, update.Backup, manifest);
            Assert.Equal(new[] { "ThreadsWriter.exe" }, update.Installed());
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(update.Install, "ThreadsWriter.exe")));
        }
    }

    [Fact]
    public void ApplyPutsBackWhatItReplacedWhenAStepFails()
    {
        using (var update = new Update())
        {
            var manifest = update.Prepared(); var replaced = 0;
            Refused("업데이트 실패 · 이전 프로그램으로 복구했어요. 디스크 오류",
                () => UpdateCore.Apply(update.Package, update.Install, update.Backup, manifest, path => { if (++replaced == 3) throw new IOException("디스크 오류"); }));
            // The partial changes were undone: only the original exe remains, with its old
            // content.
            Assert.Equal(new[] { "ThreadsWriter.exe" }, update.Installed());
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(update.Install, "ThreadsWriter.exe")));
        }
    }

    [Fact]
    public void HelperRefusesAnUpdateNotSignedByTheDistributor()
    {
        using (var update = new Update())
        {
            var data = Path.Combine(update.Root, "data");
            // The helper reads request.json and update.json from this update folder, next to a
            // helper subfolder that holds its own copy.
            var folder = Path.Combine(data, "ThreadsWriter", "updates", Guid.NewGuid().ToString("N"));
            var exe = Path.Combine(folder, "helper", "UpdaterHelper.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(typeof(UpdaterHelper).Assembly.Location, exe);
            File.WriteAllText(Path.Combine(folder, "request.json"), UpdateCore.Json.Serialize(new UpdateRequest { installDir = update.Install }));
            // Signed with the test key, not the distributor key, so the helper must refuse it.
            File.WriteAllText(Path.Combine(folder, "update.json"), update.Sign(update.Manifest()));
            var start = new ProcessStartInfo("mono", UpdaterHelper.Quote(exe)) { UseShellExecute = false };
            // Points the XDG data home for the child process at the temp data folder laid out
            // above.
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            var result = Path.Combine(folder, "result.json");
            using (var helper = Process.Start(start))
            {
                // Where a display exists the message box holds the helper open: end it once the result is written.
                for (var waited = 0; waited < 600 && !File.Exists(result) && !helper.HasExited; waited++) Thread.Sleep(100);
                // Gives the helper 2 seconds to exit after writing its result, then kills it.
                if (!helper.WaitForExit(2000)) helper.Kill();
            }
            var receipt = UpdateCore.Json.Deserialize<UpdateReceipt>(File.ReadAllText(result));
            Assert.Equal("failed", receipt.status);
            // The helper reports the same signature-mismatch message that Verify raises.
            Assert.Equal("배포자 서명이 일치하지 않아 업데이트를 중단했어요.", receipt.message);
        }
    }
}
