using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Xunit;

// The Windows Installer stand-in keeps the log file of one install at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UsersAddedPackageInstaller.Tests
{
    /// <summary>
    /// Makes test packages and configs in a folder of the test's own, and runs the controller as
    /// Main does. Installed products go to one folder for the run; each package has new codes.
    /// </summary>
    public abstract class PackageTest
    {
        protected readonly string m_dir = Directory.CreateTempSubdirectory("packages").FullName;

        static PackageTest()
        {
            Environment.SetEnvironmentVariable("WINDOWS_INSTALLER_PRODUCTS", Directory.CreateTempSubdirectory("products").FullName);
        }

        protected static string NewCode()
        {
            return Guid.NewGuid().ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// Builds an MSI with msibuild whose Property table holds the given name, value pairs.
        /// </summary>
        protected string Msi(string name, params string[] properties)
        {
            string table = Path.Combine(Directory.CreateTempSubdirectory("table").FullName, "Property.idt");
            string text = "Property\tValue\ns72\tl0\nProperty\tProperty\n";
            for (int i = 0; i < properties.Length; i += 2)
            {
                text += properties[i] + "\t" + properties[i + 1] + "\n";
            }
            File.WriteAllText(table, text);

            string path = Path.Combine(this.m_dir, name);
            Process msibuild = Process.Start("msibuild", new string[] { path, "-i", table });
            msibuild.WaitForExit();
            Assert.Equal(0, msibuild.ExitCode);
            return path;
        }

        protected string Exe(string name, string script)
        {
            string path = Path.Combine(this.m_dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        protected string Config(string packages)
        {
            string path = Path.Combine(this.m_dir, "config.xml");
            File.WriteAllText(path, "<Config>" + packages + "</Config>");
            return path;
        }

        protected Results Install(string packages, string dir = null)
        {
            string report = Path.Combine(this.m_dir, "report.xml");
            new PackageController(this.Config(packages), report, dir ?? this.m_dir).InstallPackages();
            return Read(report);
        }

        protected static Results Read(string report)
        {
            using (StreamReader reader = new StreamReader(report))
            {
                return (Results)new XmlSerializer(typeof(Results)).Deserialize(reader);
            }
        }
    }
}
