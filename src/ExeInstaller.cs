/*
 * Installs an executable package by launching it as a child process with the given arguments and
 * waiting until it exits. Its exit code, or -1 if it could not be started, is both returned and
 * kept as the error message text. Validity means only that the file exists, and the install check
 * and log path do nothing here.
 */
using System.IO;
using System.Diagnostics;

namespace UsersAddedPackageInstaller
{
    internal class ExeInstaller:PackageInstaller
    {
        private string m_packagePath = string.Empty;
        /// <summary>
        /// Exit code as text, which ErrorMessage returns; empty until Execute has run.
        /// </summary>
        private string m_exitCode = string.Empty;

        public ExeInstaller(string exePath)
        {
            m_packagePath = exePath;
        }

        int PackageInstaller.Execute(string parameters)
        {
            int exitCode = 0;
            try
            {
                ProcessStartInfo pstart = new ProcessStartInfo(this.m_packagePath);
                pstart.Arguments = parameters;

                using Process pr = Process.Start(pstart);
                // Blocks so ExitCode can be read, and Execute does not return while the package is
                // still running.
                pr.WaitForExit();

                exitCode = pr.ExitCode;

                this.m_exitCode = pr.ExitCode.ToString();
            }
            catch 
            {
                // A failure to start gives -1, reported as the status like any exit code.
                exitCode = -1;
                this.m_exitCode = exitCode.ToString();
            }
            return exitCode;
        }

        void PackageInstaller.SetLogPath(string logFilePath)
        {
            
        }

        bool PackageInstaller.ShallInstall()
        {
            return true;
        }

        bool PackageInstaller.IsValidInstall()
        {
            return File.Exists(this.m_packagePath);
        }

        string PackageInstaller.ReasonToSkip()
        {
            return string.Empty;
        }

        string PackageInstaller.ErrorMessage()
        {
            return m_exitCode;
        }
    }
}
