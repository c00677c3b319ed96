/*
 * Installs a Windows Installer package through the Deployment Tools Foundation API. The
 * constructor reads the package's Property table into a dictionary. ShallInstall uses
 * ProductVersion with ProductCode or UpgradeCode from that table to look for an installed product
 * of equal or newer version, and Execute then installs silently with optional verbose logging.
 * Failures are stored in fields rather than thrown: load errors set the skip reason and leave the
 * valid flag false, and install errors set the error message and return -1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;

namespace UsersAddedPackageInstaller
{
    internal class MsiInstaller : PackageInstaller
    {
        /// <summary>
        /// Set only after the Property table has been read; stays false when the file is missing or
        /// cannot be opened.
        /// </summary>
        private bool m_isValidInstallSet = false;
        private string m_logFilePath = string.Empty;
        /// <summary>
        /// Maps property names to values as read from the package; empty if loading failed.
        /// </summary>
        private Dictionary<string, string> m_msiProperties = new Dictionary<string, string>();

        private string m_packageFilePath = string.Empty;

        private string m_reasonToSkip = string.Empty;
        private string m_errorMessage = string.Empty;

        public MsiInstaller(string packagePath)
        {
            // A missing file leaves the path, properties and skip reason empty and IsValidInstall
            // false.
            if (!File.Exists(packagePath))
                return;

            m_packageFilePath = packagePath;

            try
            {
                LoadMsiPackage();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the package read-only and copies its Property table; any exception is recorded as
        /// the skip reason, with the stack trace appended after a marker.
        /// </summary>
        public void LoadMsiPackage()
        {                     
            Database msiFile = null;
            
            try
            {
                msiFile = new Database(this.m_packageFilePath, DatabaseOpenMode.ReadOnly);

                // Obtain a list of all the properties in the Property table
                IList results = msiFile.ExecuteQuery("SELECT * FROM Property", new object[0]);

                // The list contains name/value pairs for all properties
                for (int i = 0; i < results.Count - 1; i += 2)
                {
                    // ExecuteQuery returns the rows flattened, so each name sits at an even index
                    // and its value follows it; a later duplicate name overwrites an earlier one.
                    m_msiProperties[results[i].ToString()] = results[i+1].ToString();
                }

                m_isValidInstallSet = true;
            }
            catch (Exception ex)
            { 
                m_isValidInstallSet = false;
                m_reasonToSkip = ex.Message + "#STACKTRACE#" + ex.StackTrace;
                return;
            }
            finally
            {
                // Close the database
                if (msiFile != null && !msiFile.IsClosed)
                {
                    // Releases the handle even when reading fails, so the file is not left open.
                    msiFile.Dispose();
                }
            }
            
            m_isValidInstallSet = true;
            
        }

        int PackageInstaller.Execute(string parameters)
        {
            int retValue = 0;
            // Silences the installer UI for this install; the previous setting is restored in
            // finally, even on failure.
            InstallUIOptions origUIOption = Installer.SetInternalUI(InstallUIOptions.Silent);
            try
            {
                if (!string.IsNullOrEmpty(m_logFilePath))
                {
                    string destLogDir = System.IO.Path.GetDirectoryName(m_logFilePath);
                    // Logging is turned on only when the log's folder exists; otherwise the
                    // install runs without a log.
                    if (Directory.Exists(destLogDir))
                    {
                        Installer.EnableLog(InstallLogModes.Verbose, m_logFilePath);
                    }
                }

                // InstallProduct reports failure by throwing, so reaching the end means success
                // and 0 is returned.
                Installer.InstallProduct(this.m_packageFilePath, parameters);

            }
            catch (Exception ex)
            {
                this.m_errorMessage = ex.Message + "STACKTRACE: " + ex.StackTrace;
                retValue = -1;
            }
            finally
            {
                Installer.SetInternalUI(origUIOption);
            }
            return retValue;
        }

        void PackageInstaller.SetLogPath(string logFilePath)
        {
            m_logFilePath = logFilePath;
        }

        /// <summary>
        /// Returns true at the first product whose ProductVersion or AdvertisedVersion is at least
        /// currentVersion, or whose context is not All, and writes the match into m_reasonToSkip
        /// with propertyUsed appended. For example, a package at 2.0.0 checked against an installed
        /// 2.1.0 is reported as installed.
        /// </summary>
        private bool IsProductInstalled(IEnumerable<ProductInstallation> products, Version currentVersion, string propertyUsed)
        {
            if (products == null)
                return false;

            foreach (ProductInstallation product in products)
            {
                if (product.ProductVersion >= currentVersion)
                {
                    m_reasonToSkip = string.Format("Product with ProductCode={0};ProductVersion{1};{2} is already installed",
                        product.ProductCode, product.ProductVersion, propertyUsed);
                    return true;
                }
                if (product.AdvertisedVersion >= currentVersion)
                {
                    m_reasonToSkip = string.Format("Product with ProductCode={0};AdvertisedVersion{1};{2} is already installed",
                        product.ProductCode, product.AdvertisedVersion, propertyUsed);
                    return true;
                }
                if (product.Context != UserContexts.All)
                {
                    m_reasonToSkip = string.Format("Product with ProductCode={0};Context{1};{2} is already installed",
                        product.ProductCode, product.Context.ToString(), propertyUsed);
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Installs unless a matching product is found. A package without ProductVersion always
        /// installs. ProductCode is checked before UpgradeCode, and the package also installs if
        /// neither is present or the lookup throws.
        /// </summary>
        bool PackageInstaller.ShallInstall()
        {
            string prodVersion = null;
            if (!m_msiProperties.TryGetValue("ProductVersion", out prodVersion))
            {
                return true;
            }

            // Throws on a version string that Version cannot parse. The controller catches this
            // and records its message as the package's remark.
            Version currentVersion = new Version(prodVersion);

            string productCode = null;
            if (m_msiProperties.TryGetValue("ProductCode", out productCode))
            {
                try
                {
                    return !IsProductInstalled(ProductInstallation.GetProducts(productCode, null, UserContexts.All), currentVersion, string.Empty);
                }
                catch
                {
                    return true;
                }
            }
            else
            {             
                string upgradeCode = null;
                if (m_msiProperties.TryGetValue("UpgradeCode", out upgradeCode))
                {
                    try
                    {
                        return !IsProductInstalled(ProductInstallation.GetRelatedProducts(upgradeCode), currentVersion, "UpgradeCode=" + upgradeCode);
                    }
                    catch
                    {
                        return true;
                    }                
                }
                else
                {
                    return true;
                }
            }
        }

        bool PackageInstaller.IsValidInstall()
        {
            return this.m_isValidInstallSet;
        }

        string PackageInstaller.ReasonToSkip()
        {
            return this.m_reasonToSkip;
        }

        string PackageInstaller.ErrorMessage()
        {
            return m_errorMessage;
        }
    }
}
