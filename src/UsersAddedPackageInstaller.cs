using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace UsersAddedPackageInstaller
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Results
    {

        private List<ResultsPackage> packageField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Package")]
        public List<ResultsPackage> Package
        {
            get
            {
                return this.packageField;
            }
            set
            {
                this.packageField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ResultsPackage
    {

        private string nameField;

        private string versionField;

        private string sourceField;

        private string installStatusField;

        private string installLogLocField = string.Empty;

        private string remarksField = string.Empty;

        /// <remarks/>
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public string Version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }

        /// <remarks/>
        public string Source
        {
            get
            {
                return this.sourceField;
            }
            set
            {
                this.sourceField = value;
            }
        }

        /// <remarks/>
        public string InstallStatus
        {
            get
            {
                return this.installStatusField;
            }
            set
            {
                this.installStatusField = value;
            }
        }

        public string InstallLogLoc
        {
            get
            {
                return this.installLogLocField;
            }
            set
            {
                this.installLogLocField = value;
            }
        }

        public string Remarks
        {
            get
            {
                return this.remarksField;
            }
            set
            {
                this.remarksField = value;
            }
        }

    }

    public class CommandParser
    {
        static string GetTokenName(string argument)
        {
            if (argument.StartsWith("/") || argument.StartsWith("-"))
            {
                int index = argument.IndexOf("=");
                if (index == -1)
                    return argument.Substring(1).ToLower();
                else
                    return argument.Substring(1, index - 1).ToLower();
            }
            return string.Empty;
        }

        static string GetTokenValue(string argument)
        {
            int index = argument.IndexOf("=");
            if (index == -1)
                return string.Empty;

            return argument.Substring(index + 1);
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Environment.Exit(-1);
                return;
            }
            
            string config = args[0];
            string logFile = args.Length > 1 ? args[1] : string.Empty;
            string dir = args.Length > 2 ? args[2] : string.Empty;

            foreach (string argument in args)
            {
                switch (GetTokenName(argument))
                {
                    case "cfg":
                        config = GetTokenValue(argument);
                        break;
                    case "log":
                        logFile = GetTokenValue(argument);
                        break;
                    case "dir":
                        dir = GetTokenValue(argument);
                        break;
                    case "install":
                        break;
                    case "uninstall":
                        Environment.Exit(0);
                        break;
                    case "repair":
                        Environment.Exit(0);
                        break;
                }
            }

            if (!File.Exists(config) || string.IsNullOrEmpty(config))
            {
                Environment.Exit(-1);
                return;
            }

            if (string.IsNullOrEmpty(logFile))
            {
                Environment.Exit(-1);
                return;
            }

            string destDir = Path.GetDirectoryName(Path.GetFullPath(logFile));
            if (!Directory.Exists(destDir) || string.IsNullOrEmpty(logFile))
            {
                Environment.Exit(-1);
                return;
            }

            try
            {
                PackageController pkgController = new PackageController(config, logFile, dir);

                pkgController.InstallPackages();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.Exit(-1);
            }
        }
    }

    internal enum PackageType
    {
        Unknown = 0,
        Msi,
        Exe,
        Msp
    }

    internal class PackageDefinition
    {
        private System.Xml.XmlElement m_xmlNode = null;
        private string m_packagePath = string.Empty;
        private PackageType m_type = PackageType.Unknown;
        private string m_parameters = string.Empty;

        public bool IsValidPackage
        {
            get
            {
                return !string.IsNullOrEmpty(this.PackagePath);
            }
        }

        public PackageType Type
        {
            get
            {
                return m_type;
            }
            private set
            {
                m_type = value;
            }
        }

        public string PackagePath
        {
            get
            {
                return m_packagePath;
            }
            private set
            {
                m_packagePath = value;
            }
        }

        public string Parameters
        {
            get
            {
                return m_parameters;
            }
            private set
            {
                m_parameters = value;
            }
        }

        public PackageDefinition(System.Xml.XmlElement xmlNode, IEnumerable<string> searchDirs)
        {
            m_xmlNode = xmlNode;

            if (m_xmlNode == null)
                return;

            ResolvePackagePath(searchDirs);

            if (m_xmlNode.HasAttribute("Parameters"))
                this.Parameters = m_xmlNode.GetAttribute("Parameters");

            if (IsValidPackage)
            {
                if (PackagePath.EndsWith(".msi", StringComparison.InvariantCultureIgnoreCase))
                {
                    Type = PackageType.Msi;
                    return;
                }
                if (PackagePath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    Type = PackageType.Exe;
                    return;
                }
                if (PackagePath.EndsWith(".msp", StringComparison.InvariantCultureIgnoreCase))
                {
                    Type = PackageType.Msp;
                    return;
                }
            }
        }

        private void ResolvePackagePath(IEnumerable<string> searchDirs)
        {
            if (m_xmlNode == null)
                return;

            string packagePath = m_xmlNode.GetAttribute("SourcePath");

            if (File.Exists(packagePath))
            {
                this.PackagePath = packagePath;
                return;
            }

            foreach (var dir in searchDirs)
            {
                string cleandir = dir.Replace('\"', ' ').Trim();
                if (Directory.Exists(cleandir))
                {
                    string fullpath = Path.Combine(cleandir, packagePath);
                    if (File.Exists(fullpath))
                    {
                        PackagePath = fullpath;
                        return;
                    }
                }
            }
        }
    }

    internal class PackageController
    {
        Results results = new Results();

        private string m_currentDirectory = string.Empty;
        private string m_configXml = string.Empty;
        private string m_logFileXml = string.Empty;

        private List<PackageDefinition> m_packagesToInstall = new List<PackageDefinition>();

        public PackageController(string configXml, string logFileXml, string currentDir)
        {
            m_configXml = configXml;
            m_logFileXml = logFileXml;
            m_currentDirectory = currentDir;
            
            LoadPackages();
        }

        private void LoadPackages()
        {
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(m_configXml);

                System.Xml.XmlNodeList nlist = xmlDoc.GetElementsByTagName("MsiPackage");

                foreach (var node in nlist)
                {
                    PackageDefinition pkgDef = null;
                    try
                    {
                        System.Xml.XmlElement element = node as System.Xml.XmlElement;

                        List<string> candidate_dirs = new List<string>();
                        candidate_dirs.Add(m_currentDirectory);
                        candidate_dirs.Add(System.IO.Directory.GetCurrentDirectory());

                        pkgDef = new PackageDefinition(element, candidate_dirs);
                        if (pkgDef.IsValidPackage)
                        {
                            m_packagesToInstall.Add(pkgDef);
                        }
                    }
                    catch
                    {
                    }

                }
            }
            catch
            {
                throw;
            }
        }

        public void InstallPackages()
        {
            if (results.Package == null)
            {
                results.Package = new List<ResultsPackage>();
            }
            foreach (var pkgDefinition in m_packagesToInstall)
            {
                ResultsPackage pkgResult = new ResultsPackage();

                pkgResult.Name = Path.GetFileName(pkgDefinition.PackagePath);
                pkgResult.Source = pkgDefinition.PackagePath;
                pkgResult.InstallStatus = "0";
                pkgResult.InstallLogLoc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".log");

                results.Package.Add(pkgResult);

                var installer = InstallerFactory.CreateInstaller(pkgDefinition);

                if (installer == null)
                {
                    pkgResult.Remarks = "Skipping: since no supporting installer is available for item: " + pkgDefinition.PackagePath;
                    continue;
                }

                try
                {
                    if (!installer.IsValidInstall())
                    {
                        pkgResult.Remarks = installer.ReasonToSkip();
                        continue;
                    }

                    if (!installer.ShallInstall())
                    {
                        pkgResult.Remarks = installer.ReasonToSkip();
                        continue;
                    }

                    installer.SetLogPath(pkgResult.InstallLogLoc);

                    int exResult = installer.Execute(pkgDefinition.Parameters);
                    if (exResult != 0)
                    {
                        pkgResult.InstallStatus = installer.ErrorMessage();
                    }
                }
                catch (Exception ex)
                {
                    pkgResult.Remarks = ex.Message;
                }
            }

            Serialize();             
        }

        private void Serialize()
        {
            XmlSerializer ser = new XmlSerializer(typeof(Results));

            TextWriter writer = new StreamWriter(m_logFileXml);
            ser.Serialize(writer, results);
            writer.Dispose();
        }
    }
}
