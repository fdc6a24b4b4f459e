/*
 * Each test writes server and install files under its own temporary root, then RunUpdate starts
 * the update server, runs the agent stub, launches a fake GUI process and runs the updater with
 * /nodelay /debug. The tests then check installed contents and timestamps, whether the GUI was
 * ended and what the service state file holds. Dispose kills leftover processes and removes the
 * registry key, the service file and the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MelvoLix.Tests
{
    // Runs MelvoLix.exe against the stand-ins in stubs/, set up as the README's start does.
    // One class: the runs share the port, the registry key and the service file.
    public class UpdateRunTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives 32 hex digits without hyphens; xUnit makes one instance per
        /// test, so each test gets a fresh tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "melvolix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The ServiceController stub keeps the state of a service named SmartAgent at this path;
        /// no file means neither Stop nor Start was called.
        /// </summary>
        private readonly string _serviceFile = Path.Combine(Path.GetTempPath(), "SmartAgent");
        private Process _server;
        private Process _gui;
        private string _output;

        private string Install(string name) => Path.Combine(_root, "install", name);

        /// <summary>
        /// Only user42 has files here; the user "stranger" has no folder at all.
        /// </summary>
        private string Served(string name) => Path.Combine(_root, "server", "user42", name);

        /// <summary>
        /// A rewritten file gets a current write time, so a file still showing this time was left
        /// alone.
        /// </summary>
        private static readonly DateTime Untouched = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static void Write(string path, string text)
        {
            // WriteAllText does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // the same file on the server and in the install, written long ago so that a rewrite shows
        private void WriteSame(string name)
        {
            Write(Served(name), "same");
            Write(Install(name), "same");
            File.SetLastWriteTimeUtc(Install(name), Untouched);
        }

        private static Process Start(string exe, string arguments, string workingDirectory)
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // The exe is run under mono from the test output folder, with its path quoted in case
            // it holds spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments);
            info.UseShellExecute = false;
            // Redirection needs UseShellExecute set to false.
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = workingDirectory;
            // MONO_IOMAP=all makes Mono ignore case and accept backslashes in paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private int RunUpdate(string user, string restart)
        {
            _server = Start("UpdateServer.exe", "\"" + Path.Combine(_root, "server") + "\" http://localhost:8750/update/ " + restart, _root);
            // Waits for the "Listening on" line so the listener has started before the updater
            // connects.
            _server.StandardOutput.ReadLine();
            // Waited for, so the config and the InstallDir registry value exist before the updater
            // starts.
            Start("Agent.exe", "\"" + Path.Combine(_root, "install") + "\" " + user, _root).WaitForExit();
            // /bin/sleep under the GUI's name gives a process that stays up for 600 seconds unless
            // something ends it.
            File.Copy("/bin/sleep", Path.Combine(_root, "SmartAgentGUI"));
            _gui = Process.Start(Path.Combine(_root, "SmartAgentGUI"), "600");

            Directory.CreateDirectory(Path.Combine(_root, "elsewhere"));
            // The working directory holds no install files, so the install is not found through
            // it.
            Process updater = Start("MelvoLix.exe", "/nodelay /debug", Path.Combine(_root, "elsewhere"));
            // Reading all output before WaitForExit keeps a full stdout pipe from stalling the
            // updater.
            _output = updater.StandardOutput.ReadToEnd();
            updater.WaitForExit();
            return updater.ExitCode;
        }

        [Fact]
        public void FullUpdateReplacesChangedAndMissingFilesAndRestartsTheService()
        {
            Write(Served("changed.dll"), "server changed");
            Write(Served("missing.dll"), "server missing");
            // Three downloads in one run, one more than two.
            Write(Served("missing.exe"), "server missing exe"); // a third download: each response must be closed
            Write(Install("changed.dll"), "local changed");
            WriteSame("same.dll");

            Assert.Equal(0, RunUpdate("user42", "no"));

            Assert.Contains("/nodelay on", _output);
            Assert.Equal("server changed", File.ReadAllText(Install("changed.dll")));
            Assert.Equal("server missing", File.ReadAllText(Install("missing.dll")));
            Assert.Equal("server missing exe", File.ReadAllText(Install("missing.exe")));
            // same.dll matches the server copy, so it must keep its old time.
            Assert.Equal(Untouched, File.GetLastWriteTimeUtc(Install("same.dll")));
            Assert.Empty(Directory.GetFiles(Path.Combine(_root, "install"), "*.download"));
            // Ending the GUI is part of the full update; five seconds bounds the wait.
            Assert.True(_gui.WaitForExit(5000));
            // With restart "no" the service is still stopped and started once, around the file
            // replacement.
            Assert.Equal(new[] { "Stopped", "Running" }, File.ReadAllLines(_serviceFile));
        }

        [Fact]
        public void MissingFileWhoseDownloadFailsItsMD5IsNotInstalled()
        {
            Write(Served("missing.dll"), "server missing");
            // The kept manifest wins over listing the folder, so the updater gets an MD5 that the
            // served content does not have.
            Write(Path.Combine(_root, "server", "user42.xml"), // a manifest kept from an older missing.dll
                "<manifest><file><md5>0123456789abcdef0123456789abcdef</md5><name>missing.dll</name></file><restart>no</restart></manifest>");

            Assert.Equal(0, RunUpdate("user42", "no"));

            Assert.False(File.Exists(Install("missing.dll")));
            Assert.False(_gui.HasExited);
            // No state file means the service was never stopped, since nothing was installed.
            Assert.False(File.Exists(_serviceFile));
        }

        [Fact]
        public void NothingToDownloadWithRestartLeavesFilesAndGuiAndRestartsTheService()
        {
            WriteSame("same.dll");

            // Restart "yes" with nothing to download: the service restarts while the file and the
            // GUI stay as they were.
            Assert.Equal(0, RunUpdate("user42", "yes"));

            Assert.Equal(Untouched, File.GetLastWriteTimeUtc(Install("same.dll")));
            Assert.False(_gui.HasExited);
            Assert.Equal(new[] { "Stopped", "Running" }, File.ReadAllLines(_serviceFile));
        }

        [Fact]
        public void UnknownUserGetsAnEmptyManifestAndNothingChanges()
        {
            Write(Served("changed.dll"), "server changed");
            Write(Install("changed.dll"), "local changed");

            // The stub lists no files for a user without a folder, so the manifest is empty.
            Assert.Equal(0, RunUpdate("stranger", "no"));

            Assert.Equal("local changed", File.ReadAllText(Install("changed.dll")));
            Assert.False(_gui.HasExited);
            Assert.False(File.Exists(_serviceFile));
        }

        public void Dispose()
        {
            foreach (Process process in new[] { _server, _gui })
            {
                // The server loops forever and the GUI sleeps 600 seconds, so either may still be
                // running.
                if (process != null && !process.HasExited) { process.Kill(); }
            }
            // With false, a missing key does not throw, as when a test failed before the agent
            // ran.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\JaldaZaSMARTUpdater", false);
            File.Delete(_serviceFile);
            Directory.Delete(_root, true);
        }
    }
}
