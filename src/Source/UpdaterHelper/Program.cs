using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ThreadsWriter.Updates;

public static class UpdaterHelper
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The update folder is the parent of the helper's own folder.
        var updateFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")).TrimEnd('\\');
        var result = Path.Combine(updateFolder, "result.json");
        var swapped = false;
        var verifyOnly = false;
        UpdateRequest request = null;
        UpdateManifest manifest = null;
        try
        {
            var expectedRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "updates");
            var parent = Path.GetDirectoryName(updateFolder).TrimEnd('\\');
            // The update folder's name must be 32 lower-case hex digits, and any command-line
            // argument is refused.
            if (parent != expectedRoot.TrimEnd('\\') || !Regex.IsMatch(Path.GetFileName(updateFolder), "^[a-f0-9]{32}$") || args.Length != 0)
                throw new Exception("허용된 업데이트 실행 경로가 아니에요.");
            UpdateCore.NoLinks(updateFolder);
            request = UpdateCore.Json.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(updateFolder, "request.json")));
            manifest = UpdateCore.Verify(File.ReadAllText(Path.Combine(updateFolder, "update.json")), null);
            if (request == null || !Path.IsPathRooted(request.installDir) || request.installDir.Length < 5) throw new Exception("설치 폴더를 확인해 주세요.");
            var install = Path.GetFullPath(request.installDir).TrimEnd('\\');
            UpdateCore.NoLinks(install);
            if (request.verifyOnly)
            {
                // Verify-only runs are allowed only on test-install inside the update folder; they
                // skip the restart and message box and add a second health check.
                if (!install.Equals(Path.Combine(updateFolder, "test-install"), StringComparison.OrdinalIgnoreCase)) throw new Exception("검증 전용 실행은 격리 테스트 설치 폴더에서만 허용해요.");
                verifyOnly = true;
            }
            // Lower-casing before hashing gives every spelling of one install path the same mutex,
            // and WaitOne(0) fails at once instead of waiting.
            using (var mutex = new Mutex(false, "Local\\GeulgongbangUpdate-" + HashText(install.ToLowerInvariant())))
            {
                if (!mutex.WaitOne(0)) throw new Exception("이 폴더에 다른 업데이트가 진행 중이에요.");
                try
                {
                    // GetProcessById throws ArgumentException when no such process runs, which
                    // counts as the parent having already exited.
                    if (request.parentPid > 0) try
                    {
                        var parentProcess = Process.GetProcessById(request.parentPid);
                        // Start time and executable path must both match, so an unrelated process
                        // that reused the PID is refused.
                        if (parentProcess.StartTime.ToUniversalTime().ToString("o") != request.parentStarted ||
                            !parentProcess.MainModule.FileName.Equals(Path.Combine(install, "ThreadsWriter.exe"), StringComparison.OrdinalIgnoreCase)) throw new Exception("실행 중인 프로그램 정보가 달라요.");
                        if (!parentProcess.WaitForExit(90000)) throw new Exception("프로그램이 종료되지 않아 업데이트하지 않았어요.");
                    }
                    catch (ArgumentException) { }
                    if (Process.GetProcessesByName("ThreadsWriter").Any(p => SameFolder(p, install))) throw new Exception("다른 글공방 창을 완전히 종료한 후 다시 적용해 주세요.");
                    var exe = Path.Combine(install, "ThreadsWriter.exe");
                    // An empty oldExeHash requires that no executable exists; otherwise the
                    // current executable's hash must match exactly.
                    if (request.oldExeHash == "") { if (File.Exists(exe)) throw new Exception("설치 대상이 변경됐어요."); }
                    else if (!File.Exists(exe) || UpdateCore.Hash(exe) != request.oldExeHash) throw new Exception("현재 프로그램이 변경되어 업데이트를 중단했어요.");
                    UpdateCore.Apply(Path.Combine(updateFolder, "package"), install, Path.Combine(updateFolder, "backup"), manifest, null);
                    // From here, a failure leads to Restore in the catch block.
                    swapped = true;
                    var health = Path.Combine(updateFolder, "health.txt");
                    using (var check = Process.Start(new ProcessStartInfo(exe, "--update-health-check " + Quote(health)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = install }))
                    {
                        // The health check gets 30 s and is killed on timeout.
                        if (!check.WaitForExit(30000)) { check.Kill(); check.WaitForExit(); throw new Exception("새 프로그램의 시작 확인 시간이 초과됐어요."); }
                        if (check.ExitCode != 0 || !File.Exists(health) || File.ReadAllText(health) != "READY " + manifest.version) throw new Exception("새 프로그램 시작 검증에 실패했어요.");
                    }
                    UpdateCore.Write(result, UpdateCore.Json.Serialize(new UpdateReceipt { status = "applied", version = manifest.version, message = "업데이트와 시작 검증 완료", at = DateTimeOffset.UtcNow.ToString("o") }));
                    if (verifyOnly)
                    {
                        // Moving the first health file away means the second run must write a
                        // fresh one.
                        File.Move(health, Path.Combine(updateFolder, "initial-health.txt"));
                        using (var check = Process.Start(new ProcessStartInfo(exe, "--update-health-check " + Quote(health)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = install }))
                        {
                            if (!check.WaitForExit(30000)) { check.Kill(); check.WaitForExit(); throw new Exception("격리 재실행 검증 시간이 초과됐어요."); }
                            if (check.ExitCode != 0 || !File.Exists(health) || File.ReadAllText(health) != "READY " + manifest.version) throw new Exception("격리 재실행 검증에 실패했어요.");
                        }
                    }
                    else Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = install });
                }
                finally { mutex.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception error)
        {
            var message = error.Message;
            // Restore runs only after Apply returned; a failure inside Apply has already been
            // rolled back by Apply.
            if (swapped && request != null && manifest != null) try
            {
                UpdateCore.Restore(request.installDir, Path.Combine(updateFolder, "backup"), manifest);
                message += "\n이전 프로그램으로 복구했어요.";
                if (!verifyOnly) Process.Start(new ProcessStartInfo(Path.Combine(request.installDir, "ThreadsWriter.exe")) { UseShellExecute = true, WorkingDirectory = request.installDir });
            }
            catch (Exception restore) { message += "\n복구 확인 필요: " + restore.Message; }
            // Writing the failure receipt is best effort, so an error here cannot hide the
            // original message.
            try { UpdateCore.Write(result, UpdateCore.Json.Serialize(new UpdateReceipt { status = "failed", version = manifest == null ? "" : manifest.version, message = message, at = DateTimeOffset.UtcNow.ToString("o") })); } catch { }
            if (!verifyOnly) MessageBox.Show(message, "글공방 업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// A process whose main module cannot be read counts as running from the folder, which blocks
    /// the update.
    /// </summary>
    static bool SameFolder(Process p, string folder) { try { return Path.GetDirectoryName(p.MainModule.FileName).Equals(folder, StringComparison.OrdinalIgnoreCase); } catch { return true; } }
    /// <summary>
    /// Wraps the text in double quotes and escapes inner quotes with a backslash.
    /// </summary>
    public static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    static string HashText(string s) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", ""); }
}
