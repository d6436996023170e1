/*
 * Installs two embedded plugin DLLs into the TeamSpeak 3 client's plugins folder under the user's
 * AppData. Main first refuses to run while a TeamSpeak client process exists or while another
 * installer holds the session mutex, then calls Install. Install copies every file into a fresh
 * staging folder and checks each copy's hash before moving any of them into place. If a move
 * fails, the files already moved are rolled back before the error propagates. The result is
 * reported by exit code and, unless quiet, by a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Installer {
    private const string Title = "Barkasse Voice 1.4.2";
    private static readonly string[] Files = {
        "barkasse_voice_win32.dll",
        "barkasse_voice_win64.dll"
    };

    private static void Stage(string directory, string file) {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(file)) {
            if (source == null) {
                throw new InvalidDataException("Plugin-Datei fehlt."); }
            string target = Path.Combine(directory, file);
            // CreateNew throws instead of overwriting an existing file, and Flush(true) pushes the
            // data to disk before it is read back for checking.
            using (FileStream sink = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                source.CopyTo(sink);
                sink.Flush(true);
            }
            // Rewinds the resource so its hash covers the whole stream, not just what remains
            // after the copy.
            source.Position = 0;
            using (FileStream copy = File.OpenRead(target))
            using (SHA256 hash = SHA256.Create()) {
                // A mismatch between the resource's SHA-256 and the written file's means the copy
                // is truncated or altered, so staging stops before anything is committed.
                if (Convert.ToBase64String(hash.ComputeHash(source)) !=
                    Convert.ToBase64String(hash.ComputeHash(copy))) {
                    throw new IOException("Die geschriebene Plugin-Datei ist beschädigt."); }}}}

    private static void Install(string plugins) {
        Directory.CreateDirectory(plugins);
        string staging = Path.Combine(plugins, ".barkasse-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // Counts the files already swapped into place, so the rollback undoes exactly those, in
        // reverse order.
        int committed = 0;
        bool deleteStaging = true;
        try {
            foreach (string file in Files) {
                Stage(staging, file);
            }
            foreach (string file in Files) {
                string target = Path.Combine(plugins, file);
                // Backups stay inside staging, so they survive until the folder is deleted.
                string backup = Path.Combine(staging, file + ".previous");
                if (File.Exists(target)) {
                    File.Replace(Path.Combine(staging, file), target, backup);
                } else {
                    File.Move(Path.Combine(staging, file), target);
                }
                committed++;
            }
        } catch {
            // While rolling back, the flag is false. If the rollback itself throws, the staging
            // folder and its backups are kept.
            deleteStaging = false;
            while (committed > 0) {
                string file = Files[--committed];
                string target = Path.Combine(plugins, file);
                string backup = Path.Combine(staging, file + ".previous");
                // A backup means the file existed before and is restored; otherwise the file was
                // new and is removed. If the second file fails, committed is 1 and only the first
                // file is undone.
                if (File.Exists(backup)) {
                    File.Replace(backup, target, null);
                } else {
                    File.Delete(target);
                }
            }
            deleteStaging = true;
            throw;
        } finally {
            if (deleteStaging) {
                Directory.Delete(staging, true);
            }
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        bool selfTest = args.Length == 1 && args[0] == "--self-test";
        bool quiet = args.Length == 1 && args[0] == "--quiet";
        try {
            if (selfTest) {
                string directory = Path.Combine(Path.GetTempPath(), "barkasse-voice-test-" + Guid.NewGuid().ToString("N"));
                try {
                    Install(directory);
                    // The second run finds both files present, so it exercises the File.Replace
                    // and backup path.
                    Install(directory);
                } finally {
                    if (Directory.Exists(directory)) {
                        Directory.Delete(directory, true);
                    }
                }
                return 0;
            }
            if (Process.GetProcessesByName("ts3client_win64").Length > 0 ||
                Process.GetProcessesByName("ts3client_win32").Length > 0) {
                throw new InvalidOperationException("Bitte TeamSpeak 3 vollständig beenden und den Installer erneut starten."); }
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (String.IsNullOrEmpty(appData)) {
                throw new DirectoryNotFoundException("Der AppData-Ordner wurde nicht gefunden."); }
            using (Mutex mutex = new Mutex(false, "Local\\BarkasseVoiceInstaller")) {
                bool acquired;
                try {
                    // Does not wait. An abandoned mutex still passes ownership to this thread, so
                    // it counts as acquired.
                    acquired = mutex.WaitOne(0);
                } catch (AbandonedMutexException) {
                    acquired = true;
                }
                if (!acquired) {
                    throw new InvalidOperationException("Der Installer läuft bereits."); }
                try {
                    Install(Path.Combine(appData, "TS3Client", "plugins"));
                } finally {
                    mutex.ReleaseMutex();
                }
            }
            if (!quiet) {
                MessageBox.Show("Barkasse Voice ist installiert. Du kannst TeamSpeak 3 jetzt starten.", Title);
            }
            return 0;
        } catch (Exception exception) {
            // In self-test and quiet mode, failure is reported only through exit code 1.
            if (!selfTest && !quiet) {
                MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
