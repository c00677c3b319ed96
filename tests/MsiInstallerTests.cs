using System;
using System.IO;
using Xunit;

namespace UsersAddedPackageInstaller.Tests
{
    public class MsiInstallerTests : PackageTest
    {
        private const string Package = "<MsiPackage SourcePath=\"setup.msi\" Parameters=\"INSTALLDIR=/opt/app ALLUSERS=1\" />";

        [Fact]
        public void InstallsAnMsiWithItsParametersAndLog()
        {
            this.Msi("setup.msi", "ProductCode", NewCode(), "ProductVersion", "1.0.0");

            ResultsPackage result = this.Install(Package).Package[0];

            Assert.Equal("0", result.InstallStatus);
            Assert.Equal(string.Empty, result.Remarks);
            Assert.Contains("INSTALLDIR=/opt/app ALLUSERS=1", File.ReadAllText(result.InstallLogLoc));
        }

        [Fact]
        public void SkipsAnInstalledProductByProductCodeElseUpgradeCodeButNotWithoutVersion()
        {
            string productCode = NewCode();
            string upgradeCode = NewCode();
            this.Msi("setup.msi", "ProductCode", productCode, "ProductVersion", "1.0.0");
            this.Msi("upgrade.msi", "UpgradeCode", upgradeCode, "ProductVersion", "1.0.0");
            // This package has no ProductVersion, so the second run installs it again and writes a
            // fresh log.
            this.Msi("unversioned.msi", "ProductCode", NewCode());
            string packages = Package + "<MsiPackage SourcePath=\"upgrade.msi\" /><MsiPackage SourcePath=\"unversioned.msi\" />";
            // The first run records all three products, so the second run can find them.
            this.Install(packages);

            Results results = this.Install(packages);

            Assert.StartsWith("Product with ProductCode=" + productCode + ";", results.Package[0].Remarks);
            Assert.EndsWith(";UpgradeCode=" + upgradeCode + " is already installed", results.Package[1].Remarks);
            Assert.False(File.Exists(results.Package[1].InstallLogLoc));
            Assert.Equal(string.Empty, results.Package[2].Remarks);
            Assert.True(File.Exists(results.Package[2].InstallLogLoc));
        }

        [Fact]
        public void RefusesAFileThatIsNoMsiDatabase()
        {
            File.WriteAllText(Path.Combine(this.m_dir, "setup.msi"), "no database");

            ResultsPackage result = this.Install(Package).Package[0];

            Assert.StartsWith("Cannot open the MSI database", result.Remarks);
            Assert.False(File.Exists(result.InstallLogLoc));
        }

        [Fact]
        public void ReportsAnUnparsableVersionAndGoesOn()
        {
            this.Msi("setup.msi", "ProductCode", NewCode(), "ProductVersion", "1");
            this.Exe("setup.exe", "exit 0");

            Results results = this.Install(Package + "<MsiPackage SourcePath=\"setup.exe\" />");

            // Remarks hold exactly the message Version throws for the one-part "1", and the next
            // package still installs.
            Assert.Equal(Assert.Throws<ArgumentException>(() => new Version("1")).Message, results.Package[0].Remarks);
            Assert.Equal("0", results.Package[1].InstallStatus);
        }

        [Fact]
        public void GivesTheErrorAsStatusWhenTheMsiCannotBeReadAtInstall()
        {
            string path = this.Msi("setup.msi", "ProductCode", NewCode(), "ProductVersion", "1.0.0");
            // The installer is made while the file is still a valid MSI and the file is spoiled
            // afterwards, so the failure comes from Execute reading the file again.
            PackageInstaller installer = new MsiInstaller(path);
            File.WriteAllText(path, "no database");

            Assert.Equal(-1, installer.Execute(string.Empty));
            Assert.StartsWith("Cannot open the MSI database", installer.ErrorMessage());
        }
    }
}
