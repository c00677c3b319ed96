/*
 * Defines the operations every installer exposes and maps a package definition to the installer
 * for its type. The controller checks validity, then whether to install, sets a log path and
 * executes, reading the skip reason or error message along the way.
 */
using System;
using System.Collections.Generic;

namespace UsersAddedPackageInstaller
{
    interface PackageInstaller
    {
        int Execute(string parameters);
        void        SetLogPath(string logFilePath);
        bool        ShallInstall();
        bool        IsValidInstall();
        string      ReasonToSkip();
        string      ErrorMessage();
    }

    internal class InstallerFactory
    {
        public static PackageInstaller CreateInstaller(PackageDefinition packageDefinition)
        {
            if (packageDefinition.Type == PackageType.Msi)
            {
                return new MsiInstaller(packageDefinition.PackagePath);
            }
            else if (packageDefinition.Type == PackageType.Exe)
            {
                return new ExeInstaller(packageDefinition.PackagePath);
            }
            
            // Unknown and Msp types get no installer, so callers must handle null.
            return null;
        }

        public static IEnumerable<PackageInstaller> CreateInstallers(IEnumerable<PackageDefinition> packageDefinitions)
        {
            List<PackageInstaller> installers = new List<PackageInstaller>();

            foreach (PackageDefinition definition in packageDefinitions)
            {
                // Null entries are kept, so the list matches the input one to one and in order.
                installers.Add(CreateInstaller(definition));
            }

            return installers;
        }
    }
}
