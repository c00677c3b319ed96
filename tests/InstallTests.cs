/*
 * Tests PackageController through PackageTest.Install, which writes a config, runs the controller
 * and reads report.xml back. An MsiPackage is found even inside another element, a missing source
 * is left out, shell scripts stand in for .exe installers, and unsupported extensions are reported
 * as skipped.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace UsersAddedPackageInstaller.Tests
{
    public class InstallTests : PackageTest
    {
        [Fact]
        public void ReadsEveryMsiPackageAndLeavesOutWhatIsNotFound()
        {
            this.Exe("setup.exe", "exit 0");

            // The folder is passed wrapped in double quotes, and the expected Source shows that no
            // quote ends up in the joined path.
            Results results = this.Install("<Group><MsiPackage SourcePath=\"setup.exe\" /></Group><MsiPackage SourcePath=\"none.msi\" />", "\"" + this.m_dir + "\"");

            Assert.Equal(Path.Combine(this.m_dir, "setup.exe"), Assert.Single(results.Package).Source);
        }

        [Fact]
        public void RunsAnExeWithItsParametersAndReportsItsExitCode()
        {
            // The script writes its arguments to a file, so the asserts below can check that
            // Parameters reached it and that exit code 3 became InstallStatus.
            this.Exe("setup.exe", "echo \"$@\" > \"" + this.m_dir + "/args\"; exit 3");

            Results results = this.Install("<MsiPackage SourcePath=\"setup.exe\" Parameters=\"/quiet /norestart\" />");

            Assert.Equal("3", results.Package[0].InstallStatus);
            Assert.Equal("/quiet /norestart\n", File.ReadAllText(Path.Combine(this.m_dir, "args")));
        }

        [Fact]
        public void ReportsAnExeThatCannotStartAsMinusOne()
        {
            // Without the execute bit the script cannot start, and the report gives that as status
            // -1.
            File.WriteAllText(Path.Combine(this.m_dir, "setup.exe"), "no run bit");

            Assert.Equal("-1", this.Install("<MsiPackage SourcePath=\"setup.exe\" />").Package[0].InstallStatus);
        }

        [Fact]
        public void SkipsWhatNoInstallerSupports()
        {
            File.WriteAllText(Path.Combine(this.m_dir, "fix.msp"), string.Empty);
            File.WriteAllText(Path.Combine(this.m_dir, "setup.zip"), string.Empty);

            Results results = this.Install("<MsiPackage SourcePath=\"fix.msp\" /><MsiPackage SourcePath=\"setup.zip\" />");

            Assert.All(results.Package, package => Assert.Equal("Skipping: since no supporting installer is available for item: " + package.Source, package.Remarks));
        }

        [Fact]
        public void WritesAPackageElementForEachPackage()
        {
            this.Exe("setup.exe", "exit 0");
            this.Install("<MsiPackage SourcePath=\"setup.exe\" />");

            XElement package = XDocument.Load(Path.Combine(this.m_dir, "report.xml")).Root.Element("Package");

            // The child elements must come in exactly this order.
            Assert.Equal(new[] { "Name", "Source", "InstallStatus", "InstallLogLoc", "Remarks" }, package.Elements().Select(element => element.Name.LocalName));
            Assert.Equal("setup.exe", package.Element("Name").Value);
            Assert.Equal("0", package.Element("InstallStatus").Value);
        }
    }
}
