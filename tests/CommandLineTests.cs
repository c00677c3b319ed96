/*
 * Tests the command line by running the built program under dotnet and checking its exit code and
 * report. Switches written as /name= or -name= take precedence over positional paths, /uninstall
 * and -repair exit 0 without a report, and unreadable input gives 255.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UsersAddedPackageInstaller.Tests
{
    /// <summary>
    /// Runs the built program as a process, since Main ends with Environment.Exit.
    /// </summary>
    public class CommandLineTests : PackageTest
    {
        /// <summary>
        /// Each argument goes in separately through ArgumentList, so paths with spaces need no
        /// quoting; the exit code is read after the process ends.
        /// </summary>
        private int Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UsersAddedPackageInstaller.dll"));
            foreach (string argument in args)
            {
                start.ArgumentList.Add(argument);
            }
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        [Fact]
        public void SwitchesWinOverPositionalWords()
        {
            this.Exe("setup.exe", "exit 0");
            string config = this.Config("<MsiPackage SourcePath=\"setup.exe\" />");
            string report = Path.Combine(this.m_dir, "report.xml");

            // The positional paths name nothing that exists, so exit code 0 and a report at the
            // -log path show that the switches were used.
            Assert.Equal(0, this.Start("none.xml", "/none/report.xml", "/cfg=" + config, "-log=" + report, "/dir=" + this.m_dir, "/install"));

            Assert.Equal("0", Read(report).Package[0].InstallStatus);
        }

        [Fact]
        public void UninstallAndRepairEndAtOnce()
        {
            string config = this.Config("<MsiPackage SourcePath=\"" + this.Exe("setup.exe", "exit 0") + "\" />");
            string report = Path.Combine(this.m_dir, "report.xml");

            Assert.Equal(0, this.Start(config, report, "/uninstall"));
            Assert.Equal(0, this.Start(config, report, "-repair"));

            Assert.False(File.Exists(report));
        }

        [Fact]
        public void RefusesWhatItCannotRead()
        {
            string config = this.Config(string.Empty);
            string report = Path.Combine(this.m_dir, "report.xml");

            // The program exits 255 with no arguments, a missing config, no report path, a report
            // in a missing folder, or malformed XML, and none of these runs leaves a report.
            Assert.Equal(255, this.Start());
            Assert.Equal(255, this.Start(Path.Combine(this.m_dir, "none.xml"), report));
            Assert.Equal(255, this.Start(config));
            Assert.Equal(255, this.Start(config, Path.Combine(this.m_dir, "none", "report.xml")));
            Assert.Equal(255, this.Start(this.Config("<MsiPackage"), report));

            Assert.False(File.Exists(report));
        }
    }
}
