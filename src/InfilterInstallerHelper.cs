/*
 * Installer class run by the setup program. On install it appends its own assembly folder to the
 * machine-wide PATH in the registry, adds the mmap and xmmap extensions to the search crawler's
 * file-type list, then stops and restarts the search service. Which server edition is present
 * comes from the installer context parameters (MOSS, MOSS_X64, SHAREPOINT2010BUILD_X64, WSS,
 * WSS_X64) and, if those don't settle it, from installed-product IDs in the registry. Full server
 * editions get the extensions through the search administration object model; Foundation and WSS
 * get them written directly into each search application's registry ExtensionList. Install stores
 * the old PATH and whether it changed, and Uninstall and Rollback read those two entries back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Office.Server;
using Microsoft.Office.Server.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace IFilterInstallerHelper
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and call its Install,
    /// Uninstall and Rollback overrides.
    /// </summary>
    [RunInstaller(true)]
    public class InfilterInstallerHelper : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            logMessage("Starting set PATH");
            string oldPath = GetPath();
            // Saved before anything is written, so Rollback can restore the exact original string.
            stateSaver.Add("previousPath", oldPath);
            string newPath = AddPath(oldPath, MyPath());
            // AddPath returns the same string when the folder is already listed, so a difference
            // means the folder was appended. Recording false here stops Uninstall from removing an
            // entry that was already there before this install.
            if (oldPath != newPath)
            {
                stateSaver.Add("changedPath", true);
                SetPath(newPath);
            }
            else
            {
                stateSaver.Add("changedPath", false);
            }
            logMessage("Finished setting PATH");


            logMessage("Starting Add Extensions");
            addExtensions();
            logMessage("Finish AddExtensions");


            logMessage("start ResetSearch"); 
            // Runs after the extensions are registered, so the search service starts again with
            // the updated list.
            restartSearch();
            logMessage("Finished ResetSearch");


            logMessage("Starting IISRESET");
            restartIIS();
            logMessage("Finished IISRESET");
        }



        /// <summary>
        /// Maps product ID strings to edition names. It is built lazily on first access and is read
        /// only by isFoundation.
        /// </summary>
        private static Hashtable _products;
        private static Hashtable SharePointProducts
        {
            get
            {
                if (_products == null)
                {
                    _products = new Hashtable();

                    _products.Add("BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "SharePoint Foundation 2010");
                    _products.Add("1328E89E-7EC8-4F7E-809E-7E945796E511", "Search Server Express 2010");
                    _products.Add("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial");
                    _products.Add("3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard");
                    _products.Add("88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial");
                    _products.Add("D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise");
                    _products.Add("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887", "Search Server 2010 Trial");
                    _products.Add("08460AA2-A176-442C-BDCA-26928704D80B", "Search Server 2010");
                    _products.Add("84902853-59F6-4B20-BC7C-DE4F419FEFAD", "Project Server 2010 Trial");
                    _products.Add("ED21638F-97FF-4A65-AD9B-6889B93065E2", "Project Server 2010");
                    _products.Add("926E4E17-087B-47D1-8BD7-91A394BC6196", "Office Web Companions 2010");
                }


                return _products;
            }
        }


        private static string MyPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }



        /// <summary>
        /// Accepts a path with or without the "HKEY_LOCAL_MACHINE\" prefix. The prefixed form comes
        /// from RegistryKey.ToString in removeBaseSharePointExtension. OpenSubKey returns null when
        /// the key does not exist, and callers must handle that.
        /// </summary>
        private static RegistryKey GetRegKey(string key, bool writable)
        {
            if (key.StartsWith(@"HKEY_LOCAL_MACHINE\"))
            {
                key = key.Replace(@"HKEY_LOCAL_MACHINE\", String.Empty);
            }
            return Registry.LocalMachine.OpenSubKey(key, writable);
        }

        /// <summary>
        /// Writes as ExpandString so entries containing %VARIABLE% references keep expanding when
        /// the environment is read.
        /// </summary>
        private void SetPath(string value)
        {
            using (RegistryKey regKey = GetRegKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", true))
            {
                regKey.SetValue("Path", value, RegistryValueKind.ExpandString);
            }
        }

        private string GetPath()
        {
            using (RegistryKey regKey = GetRegKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", false))
            {
                // DoNotExpandEnvironmentNames keeps %VARIABLE% entries unexpanded, so writing the
                // list back does not replace them with fixed paths. A missing value yields an
                // empty string.
                return (string)regKey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        /// <summary>
        /// Splits on ';' and compares case-insensitively. For example, with list "C:\A;C:\B" and
        /// item "c:\b", the same list is returned. With item "C:\Tool", the result is
        /// "C:\A;C:\B;C:\Tool". An empty list gives one empty element, so the result starts with
        /// ";".
        /// </summary>
        private string AddPath(string list, string item)
        {
            List<string> paths = new List<string>(list.Split(';'));
            foreach (string path in paths)
            {
                if (string.Compare(path, item, true) == 0)
                {
                    return list;
                }
            }
            paths.Add(item);
            return string.Join(";", paths.ToArray());
        }

        /// <summary>
        /// Removes only the first case-insensitive match and rejoins the rest. For example,
        /// "C:\A;C:\Tool;C:\B" without "C:\Tool" becomes "C:\A;C:\B". If nothing matches, the
        /// original string comes back unchanged.
        /// </summary>
        private string RemovePath(string list, string item)
        {

            List<string> paths = new List<string>(list.Split(';'));
            for (int i = 0; i < paths.Count; i++)
            {
                if (string.Compare(paths[i], item, true) == 0)
                {
                    paths.RemoveAt(i);
                    return string.Join(";", paths.ToArray());
                }
            }
            return list;
        }

        /// <summary>
        /// True only when the 14.0 InstalledProducts key lists the Foundation ID and none of the
        /// four Server 2010 IDs. A missing key, a non-string value or any other exception ends in
        /// the catch and yields false.
        /// </summary>
        private bool isFoundation()
        {
            try
            {
                string productID = string.Empty;

                using (RegistryKey regKey = GetRegKey("SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\14.0\\WSS\\InstalledProducts\\", false))
                {
                    bool isFoundation = false;
                    bool isServer = false;
                    // Each value's data, not its name, holds the product ID that is looked up in
                    // SharePointProducts.
                    foreach (string valueName in regKey.GetValueNames())
                    {
                        //Find the sharepoint version

                        productID = regKey.GetValue(valueName) as string;

                        // The Hashtable indexer returns object, so == compares references here. It
                        // matches because the stored names and these literals are the same
                        // interned strings. An ID not in the table returns null and matches
                        // nothing.
                        if (SharePointProducts[productID] == "SharePoint Foundation 2010")
                        {
                            isFoundation = true;
                        }

                        if (SharePointProducts[productID] == "SharePoint Server 2010 Standard Trial" ||
                            SharePointProducts[productID] == "SharePoint Server 2010 Standard" ||
                            SharePointProducts[productID] == "SharePoint Server 2010 Enterprise Trial" ||
                            SharePointProducts[productID] == "SharePoint Server 2010 Enterprise")
                        {
                            isServer = true;
                        }
                    }

                    // Foundation counts only when no Server edition is also listed. With both
                    // present, the server paths in addExtensions are expected to apply instead.
                    if (isFoundation && !isServer)
                    { //Currently only this product version is support (SharePoint 2010 Foundation Version)
                        return true;
                    }

                    return false;
                }

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any MOSS parameter overrides the WSS parameters, so a machine passed both is treated as
        /// MOSS.
        /// </summary>
        private bool isWSS()
        {
            if (Context.Parameters["WSS"].Length > 0 || Context.Parameters["WSS_X64"].Length > 0)
            {
                return !isMOSS();
            }
            return false;
        }

        private bool isMOSS()
        {
            if (Context.Parameters["MOSS"].Length > 0 || Context.Parameters["MOSS_X64"].Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the x64 build parameter is checked; any non-empty value counts as a 2010 server.
        /// </summary>
        private bool is2010Server()
        {
            if(Context.Parameters["SHAREPOINT2010BUILD_X64"].Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the non-public SharedResourceProvider property of the default ServerContext by
        /// reflection, then its AdministrationSiteId. It opens that site and appends "ssp/admin" to
        /// its web application's default-zone URL. Any missing property or site throws to the
        /// caller.
        /// </summary>
        private static string GetFarmSSPURL()
        {
            string result = String.Empty;

            ServerContext serverContext = ServerContext.Default;
            object propertyValue = serverContext.GetType().GetProperty("SharedResourceProvider",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(
                serverContext,
                null);
            Guid administrationSiteId =
                (Guid)propertyValue.GetType().GetProperty("AdministrationSiteId").GetValue(propertyValue, null);

            using (SPSite site = new SPSite(administrationSiteId))
            {
                result = site.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri + "ssp/admin";
            }

            return result;
        }

        /// <summary>
        /// Adds newExt only if no entry has exactly that text. Equals is case-sensitive, so "MMAP"
        /// does not count as "mmap" here, unlike the registry path.
        /// </summary>
        private void addExt(ExtensionCollection extList, string newExt)
        {
            bool doAdd = true;
            foreach (Extension ext in extList)
            {
                if (ext.FileExtension.Equals(newExt))
                {
                    doAdd = false;
                    break;
                }
            }
            if (doAdd)
            {
                extList.Create(newExt);
            }
        }

        /// <summary>
        /// Deletes only the first exact match. The break also stops enumerating the collection
        /// right after it changes.
        /// </summary>
        private void removeExt(ExtensionCollection extList, string oldExt)
        {
            foreach (Extension ext in extList)
            {
                if (ext.FileExtension.Equals(oldExt))
                {
                    ext.Delete();
                    break;
                }
            }
        }

        private void addFoundationExtensions()
        {
            addBaseSharePointExtensions(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\Search\Applications\");
        }

        private void addWSSExtensions()
        {
            addBaseSharePointExtensions(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0\Search\Applications\");
        }

        /// <summary>
        /// Opens each search application's ExtensionList writable and adds any of mmap or xmmap not
        /// already present as values. Applications without that subkey are skipped.
        /// </summary>
        private void addBaseSharePointExtensions(string rootkeyname)
        {
            //for all Application GUIDs
            using (RegistryKey appsKey = GetRegKey(rootkeyname, false))
            {
                foreach (string appName in appsKey.GetSubKeyNames())
                {
                    using (RegistryKey extensionsKeys = appsKey.OpenSubKey(appName + @"\Gather\Search\Extensions\ExtensionList\", true))
                    {
                        if (extensionsKeys != null)
                        {
                            bool hasMMap = false;
                            bool hasXMMap = false;
                            string[] extNames = extensionsKeys.GetValueNames();
                            foreach (string extName in extNames)
                            {
                                // Compares value data in lower case, so an existing "MMAP" entry
                                // counts as present.
                                if ("mmap" == ((string)extensionsKeys.GetValue(extName)).ToLower())
                                {
                                    hasMMap = true;
                                }
                                if ("xmmap" == ((string)extensionsKeys.GetValue(extName)).ToLower())
                                {
                                    hasXMMap = true;
                                }
                            }
                            if (!hasMMap)
                            {
                                // New value names follow the current count. With five values
                                // present, mmap is stored under "5" and xmmap under "6". If mmap
                                // already exists, xmmap still uses "6".
                                extensionsKeys.SetValue(extNames.Length.ToString(), "mmap");
                            }
                            if (!hasXMMap)
                            {
                                extensionsKeys.SetValue((extNames.Length + 1).ToString(), "xmmap");
                            }
                        }
                    }
                }
            }
        }


        private void removeFoundationExtensions()
        {
                removeBaseSharePointExtensions(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\Search\Applications\");
        }

        private void removeWSSExtensions()
        {
            removeBaseSharePointExtensions(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0\Search\Applications\");
        }

        private void removeBaseSharePointExtensions(string rootkeyname)
        {
            // first, the mmap
            removeBaseSharePointExtension(rootkeyname, "mmap");
            //then, the xmmap extension
            removeBaseSharePointExtension(rootkeyname, "xmmap");
        }

        /// <summary>
        /// Scans every search application and keeps only the last key and value name whose data
        /// matches the extension. Then it deletes that single value.
        /// </summary>
        private void removeBaseSharePointExtension(string rootkeyname, string extension)
        {
            string valueName = String.Empty;
            string subkeypathstr = String.Empty;

            //for all Application GUIDs
            using (RegistryKey appsKey = GetRegKey(rootkeyname, false))
            {
                foreach (string appName in appsKey.GetSubKeyNames())
                {
                    using (RegistryKey extensionsKeys = appsKey.OpenSubKey(appName + @"\Gather\Search\Extensions\ExtensionList\", true))
                    {
                        if (extensionsKeys != null)
                        {
                            string[] extNames = extensionsKeys.GetValueNames();
                            foreach (string extName in extNames)
                            {
                                if (extension.ToLower() == ((string)extensionsKeys.GetValue(extName)).ToLower())
                                {
                                    // RegistryKey.ToString gives the full path starting with
                                    // "HKEY_LOCAL_MACHINE\", which GetRegKey strips when reopening
                                    // the key.
                                    subkeypathstr = extensionsKeys.ToString();
                                    valueName = extName;
                                }
                            }
                        }
                    }
                }
            }

            // The key is reopened writable here because the using block above has already closed
            // the scanned keys.
            using (RegistryKey extensionsKeys = GetRegKey(subkeypathstr, true))
            {
                if (extensionsKeys != null)
                {
                    extensionsKeys.DeleteValue(valueName);
                }
                else
                {
                    // Reports the failure in a dialog instead of throwing, so uninstalling
                    // continues.
                    System.Windows.Forms.MessageBox.Show("Could not delete extension: " + subkeypathstr);
                }
            }
        }

        /// <summary>
        /// Branches are tested in order: MOSS parameter, then the 2010 build parameter, then
        /// Foundation from the registry, then WSS. Only the first that applies runs, and none runs
        /// if all fail.
        /// </summary>
        private void addExtensions()
        {
            if (isMOSS())
            {
                #region SharePoint Server 2007
                using (SPSite site = new SPSite(GetFarmSSPURL()))
                {
                    Content content = new Content(SearchContext.GetContext(site));
                    addExt(content.ExtensionList, "mmap");
                    addExt(content.ExtensionList, "xmmap");
                }
                #endregion
            }
            else if (is2010Server())
            {
                #region SharePoint 2010 Server
                SPFarm farm = SPFarm.Local;
                // The web service registered under an empty name on the local farm supplies the
                // list of web applications.
                SPWebService service = farm.Services.GetValue<SPWebService>("");
                foreach (SPWebApplication webApp in service.WebApplications)
                {
                    // Web applications without site collections are skipped. Each of the others
                    // uses its first site collection only to obtain a search context.
                    if (webApp.Sites.Count > 0)
                    {
                        using (SPSite spSite = new SPSite(webApp.Sites[0].Url))
                        {
                            Content spcontent = new Content(SearchContext.GetContext(spSite));
                            addExt(spcontent.ExtensionList, "mmap");
                            addExt(spcontent.ExtensionList, "xmmap");
                        }
                    }
                }
                #endregion
            }
            else
            {
                // Sharepoint foundation 2010 support
                if (isFoundation())
                {
                    addFoundationExtensions();
                    return;
                }

                // sharepoint services 3.0 support
                if (isWSS())
                {
                    addWSSExtensions();
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the site collection at the URL, gets its search Content, and removes one extension
        /// through removeExt.
        /// </summary>
        private void removeExtension(string sitecollectionURL, string extension)
        {
            using (SPSite site = new SPSite(sitecollectionURL))
            {
                Content content = new Content(SearchContext.GetContext(site));
                removeExt(content.ExtensionList, extension);
            }
        }

        /// <summary>
        /// Mirrors addExtensions and uses the same order of edition tests, so the removal path
        /// matches the one used to add.
        /// </summary>
        private void removeExtensions()
        {
            if (isMOSS())
            {
                #region MOSS
                string sitecollectionURL = GetFarmSSPURL();

                // first, the mmap
                removeExtension(sitecollectionURL, "mmap");
                //then, the xmmap extension
                removeExtension(sitecollectionURL, "xmmap");
                return;
                #endregion
            }
            else if (is2010Server())
            {
                #region SharePoint 2010 Server
                SPFarm farm = SPFarm.Local;
                SPWebService service = farm.Services.GetValue<SPWebService>("");
                // Like adding, this uses every web application that has a site collection.
                foreach (SPWebApplication webApp in service.WebApplications)
                {
                    if (webApp.Sites.Count > 0)
                    {
                        string sitecollectionURL = webApp.Sites[0].Url;
                        // first, the mmap
                        removeExtension(sitecollectionURL, "mmap");
                        //then, the xmmap extension
                        removeExtension(sitecollectionURL, "xmmap");
                    }
                }
                #endregion
            }
            else
            {
                // Sharepoint foundation 2010 support
                if (isFoundation())
                {
                    removeFoundationExtensions();
                    return;
                }


                // sharepoint services 3.0 support
                if (isWSS())
                {
                    removeWSSExtensions();
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the changedPath flag that Install stored. It removes only this folder from the
        /// current PATH, so entries added by others since install are kept. Then it removes mmap and
        /// xmmap by the same edition path that added them.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
                base.Uninstall(savedState);
                if ((bool)savedState["changedPath"])
                {
                    SetPath(RemovePath(GetPath(), MyPath()));
                }
                removeExtensions();
        }

        /// <summary>
        /// Restores the full PATH string captured before Install changed it, but only if Install
        /// recorded that it did change it.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            if ((bool)savedState["changedPath"])
            {
                SetPath((string)savedState["previousPath"]);
            }
        }

        /// <summary>
        /// Runs "net stop" and then "net start" through cmd.exe, waiting for each to finish before
        /// the next. The service name depends on the edition: oSearch14 for 2010 server, oSearch
        /// for MOSS, and SPSearch otherwise.
        /// </summary>
        private void restartSearch()
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"c:\windows\system32\cmd.exe";

            // Tests the 2010 build before MOSS, the reverse of the order in addExtensions. A
            // machine passed both parameters restarts oSearch14.
            if (is2010Server())
            {
                startInfo.Arguments = "/C net stop oSearch14";
                // The same Process object is reused. StartInfo is set again before each Start so
                // it picks up the new arguments.
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
                
                startInfo.Arguments = "/C net start oSearch14";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
            else if (isMOSS())
            {
                startInfo.Arguments = "/C net stop oSearch";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();

                startInfo.Arguments = "/C net start oSearch";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
            else
            {
                startInfo.Arguments = "/C net stop SPSearch";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();

                startInfo.Arguments = "/C net start SPSearch";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }

        }

        /// <summary>
        /// /noforce tells iisreset not to force-terminate IIS services if they fail to stop
        /// gracefully.
        /// </summary>
        private void restartIIS()
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"c:\windows\system32\cmd.exe";
            startInfo.Arguments = "/C iisreset /noforce";
            
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
        }

        private string getTempPath()
        {

            string path = System.Environment.GetEnvironmentVariable("TEMP");
            if (!path.EndsWith(@"\"))
            {
                path += @"\";
            }
            return @"c:\temp\";
        }

        private void logMessage(string msg)
        {
            var isLog = false;

            if (isLog) 
            { 
                using (StreamWriter w = File.AppendText(getTempPath() + "ElnerexIFilterInstaller.log")) 
                { 
                    // "G" formats the local time as general date with long time, in the current
                    // culture.
                    w.WriteLine("{0:G}: {1}.", System.DateTime.Now, msg); 
                } 
            }
        }
        
    }
}
