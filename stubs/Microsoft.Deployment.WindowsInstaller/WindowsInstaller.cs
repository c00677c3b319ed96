// Stands in for Windows Installer (msi.dll and its service), which this machine does not have.
// Database reads MSI packages for real through Debian's libmsi (libmsi.so.0). Installer installs
// no files: it records each installed product in a folder of installed products, which lies under
// the user's local application data unless WINDOWS_INSTALLER_PRODUCTS names another folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Database opens a package through libmsi and flattens query rows into strings; InstallProduct
    /// reads the Property table that way and writes one three-line record per product, and Recorded
    /// scans those records by line to answer GetProducts and GetRelatedProducts.
    /// </summary>
    public enum DatabaseOpenMode
    {
        ReadOnly
    }

    public enum InstallUIOptions
    {
        Silent = 1
    }

    public enum InstallLogModes
    {
        Verbose = 1
    }

    public enum UserContexts
    {
        Machine = 4,
        All = 7
    }

    public class Database : IDisposable
    {
        private const uint ReadOnlyFlag = 1;
        private IntPtr m_handle;

        public Database(string filePath, DatabaseOpenMode mode)
        {
            IntPtr error;
            // The mode argument is ignored and the database always opens read-only, whereas the
            // library opens it in the mode given.
            this.m_handle = libmsi_database_new(filePath, ReadOnlyFlag, null, out error);
            if (this.m_handle == IntPtr.Zero)
                throw Failure(error, "Cannot open the MSI database " + filePath);
        }

        public bool IsClosed
        {
            get
            {
                return this.m_handle == IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs the query and returns every field of every row, in order, flattened. The callers
        /// bind no values, so parameters is not read.
        /// </summary>
        public IList ExecuteQuery(string sql, object[] parameters)
        {
            IntPtr error;
            IntPtr query = libmsi_query_new(this.m_handle, sql, out error);
            if (query == IntPtr.Zero)
                throw Failure(error, "Cannot prepare the query " + sql);

            try
            {
                if (!libmsi_query_execute(query, IntPtr.Zero, out error))
                    throw Failure(error, "Cannot run the query " + sql);

                ArrayList fields = new ArrayList();
                IntPtr record;
                while ((record = libmsi_query_fetch(query, out error)) != IntPtr.Zero)
                {
                    uint count = libmsi_record_get_field_count(record);
                    for (uint field = 1; field <= count; field++)
                    {
                        fields.Add(Marshal.PtrToStringUTF8(libmsi_record_get_string(record, field)) ?? string.Empty);
                    }
                    g_object_unref(record);
                }
                return fields;
            }
            finally
            {
                g_object_unref(query);
            }
        }

        public void Dispose()
        {
            if (!this.IsClosed)
            {
                g_object_unref(this.m_handle);
                this.m_handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Takes the message of libmsi's GError (domain, code, then the message pointer).
        /// </summary>
        private static Exception Failure(IntPtr error, string fallback)
        {
            string message = error == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, 8));
            return new InvalidDataException(string.IsNullOrEmpty(message) ? fallback : fallback + ": " + message);
        }

        [DllImport("libmsi.so.0")]
        private static extern IntPtr libmsi_database_new([MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint flags, string persist, out IntPtr error);

        [DllImport("libmsi.so.0")]
        private static extern IntPtr libmsi_query_new(IntPtr database, [MarshalAs(UnmanagedType.LPUTF8Str)] string query, out IntPtr error);

        [DllImport("libmsi.so.0")]
        private static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);

        [DllImport("libmsi.so.0")]
        private static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);

        [DllImport("libmsi.so.0")]
        private static extern uint libmsi_record_get_field_count(IntPtr record);

        [DllImport("libmsi.so.0")]
        private static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);

        [DllImport("libgobject-2.0.so.0")]
        private static extern void g_object_unref(IntPtr gobject);
    }

    public static class Installer
    {
        private static InstallUIOptions m_uiOptions;
        private static string m_logFile;

        public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions)
        {
            InstallUIOptions previous = m_uiOptions;
            m_uiOptions = uiOptions;
            return previous;
        }

        public static void EnableLog(InstallLogModes logModes, string logFile)
        {
            // logModes is ignored and nothing is logged until InstallProduct writes a short
            // summary to this file, whereas the library logs by the given modes.
            m_logFile = logFile;
        }

        /// <summary>
        /// Records the package's product in the folder of installed products instead of
        /// installing it; throws when the package cannot be read.
        /// </summary>
        public static void InstallProduct(string packagePath, string commandLine)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            using (Database database = new Database(packagePath, DatabaseOpenMode.ReadOnly))
            {
                IList fields = database.ExecuteQuery("SELECT * FROM Property", new object[0]);
                for (int i = 0; i + 1 < fields.Count; i += 2)
                {
                    properties[(string)fields[i]] = (string)fields[i + 1];
                }
            }

            string productCode, upgradeCode, productVersion;
            properties.TryGetValue("ProductCode", out productCode);
            properties.TryGetValue("UpgradeCode", out upgradeCode);
            properties.TryGetValue("ProductVersion", out productVersion);

            string folder = ProductInstallation.ProductsFolder();
            Directory.CreateDirectory(folder);
            string name = productCode ?? upgradeCode ?? Path.GetFileName(packagePath);
            File.WriteAllLines(Path.Combine(folder, name), new string[] { productCode, upgradeCode, productVersion });

            if (!string.IsNullOrEmpty(m_logFile))
            {
                File.WriteAllText(m_logFile, string.Format("Installed package: {0}\nProductCode: {1}\nUpgradeCode: {2}\nProductVersion: {3}\nCommand line: {4}\n",
                    packagePath, productCode, upgradeCode, productVersion, commandLine));
            }
        }
    }

    public class ProductInstallation
    {
        public string ProductCode { get; private set; }
        public Version ProductVersion { get; private set; }
        /// <summary>
        /// AdvertisedVersion is always null and Context always Machine here, whereas the library
        /// reads both from the installed product.
        /// </summary>
        public Version AdvertisedVersion { get { return null; } }
        public UserContexts Context { get { return UserContexts.Machine; } }

        internal static string ProductsFolder()
        {
            string folder = Environment.GetEnvironmentVariable("WINDOWS_INSTALLER_PRODUCTS");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsInstaller", "Products");
            return folder;
        }

        /// <summary>
        /// The recorded products whose ProductCode equals productCode.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetProducts(string productCode, string userSid, UserContexts context)
        {
            // userSid and context are ignored, so every recorded match is returned whatever
            // context is asked for, whereas the library filters by both.
            return Recorded(0, productCode);
        }

        /// <summary>
        /// The recorded products whose UpgradeCode equals upgradeCode.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetRelatedProducts(string upgradeCode)
        {
            return Recorded(1, upgradeCode);
        }

        private static IEnumerable<ProductInstallation> Recorded(int line, string code)
        {
            List<ProductInstallation> products = new List<ProductInstallation>();
            string folder = ProductsFolder();
            if (!Directory.Exists(folder))
                return products;

            foreach (string file in Directory.GetFiles(folder))
            {
                // Lines: ProductCode, UpgradeCode, ProductVersion.
                string[] lines = File.ReadAllLines(file);
                if (lines.Length == 3 && lines[line] == code)
                {
                    Version version;
                    Version.TryParse(lines[2], out version);
                    products.Add(new ProductInstallation { ProductCode = lines[0], ProductVersion = version });
                }
            }
            return products;
        }
    }
}
