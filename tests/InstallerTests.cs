/*
 * Tests for the installer class. The static constructor points the Mono registry store, the farm
 * file read by the SharePoint stub and the command log at a fresh temporary folder once per
 * process. The instance constructor resets all three before each test, since xUnit builds a new
 * instance for every test. Each test then runs Install, Uninstall or Rollback and reads back the
 * machine Path value, the registry extension lists, the farm file's extension lists or the command
 * log.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using IFilterInstallerHelper;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the installer class as the setup program does, against a registry and a farm file that
    /// each test lays out. The tests share the process's registry and environment, so they stay in one
    /// class and run one at a time.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Registry key that holds the machine-wide Path value; each test reads and writes it under
        /// the Mono registry root, not the real one.
        /// </summary>
        private const string Environment = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private const string Extensions = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\";
        private const string ExtensionList = @"\Gather\Search\Extensions\ExtensionList";
        /// <summary>
        /// Written as a value under InstalledProducts by SetProducts; the tests use it as given and
        /// do not interpret it.
        /// </summary>
        private const string Foundation = "BEED1F75-C398-4447-AEF1-E66E1F0DF91E";
        private const string OriginalPath = @"%SystemRoot%\system32;C:\Tools";
        /// <summary>
        /// A new GUID per process, so leftovers from an earlier run cannot affect this run.
        /// </summary>
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "ifilter-tests-" + Guid.NewGuid());
        private static readonly string Farm = Path.Combine(Scratch, "farm.xml");
        private static readonly string CmdLog = Path.Combine(Scratch, "cmd.log");
        private static readonly string Folder = Path.GetDirectoryName(typeof(InfilterInstallerHelper).Assembly.Location);

        static InstallerTests()
        {
            Directory.CreateDirectory(Scratch);
            // Mono keeps its emulated registry under the folder this variable names, so the tests'
            // writes stay inside Scratch.
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
            System.Environment.SetEnvironmentVariable("SHAREPOINT_FARM_FILE", Farm);
            // InstallRestartsTheEditionsSearchServiceThenResetsIis expects the commands that were
            // run to appear in this file, one per line.
            System.Environment.SetEnvironmentVariable("CMD_LOG", CmdLog);
        }

        public InstallerTests()
        {
            // Clears any keys an earlier test left behind. Passing false means no exception is
            // thrown when the tree is already absent.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            SetPath(OriginalPath);
            // Every test starts with a 12.0 wss list that holds only doc, so tests that must leave
            // it alone can assert "0=doc".
            AddApplication("12.0", "wss", "doc");
            // Lets each test see only its own commands. File.Delete does not throw when the file
            // is missing.
            File.Delete(CmdLog);
            WriteFarm("<extension>doc</extension>");
        }

        /// <summary>
        /// Builds three web applications. ssp has a site whose id matches sspAdministrationSiteId.
        /// portal has the search list passed in. empty has no site collection at all.
        /// </summary>
        private static void WriteFarm(string portalExtensions)
        {
            File.WriteAllText(Farm,
                "<farm sspAdministrationSiteId='0d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a'>" +
                "<webApplication url='http://ssp/'><site id='0d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a' url='http://ssp/ssp/admin'/>" +
                "<searchContext><extension>doc</extension></searchContext></webApplication>" +
                "<webApplication url='http://portal/'><site id='9e8d7c6b-5a49-4382-a716-f5e4d3c2b1a0' url='http://portal/'/>" +
                "<searchContext>" + portalExtensions + "</searchContext></webApplication>" +
                "<webApplication url='http://empty/'><searchContext><extension>doc</extension></searchContext></webApplication>" +
                "</farm>");
        }

        private static InfilterInstallerHelper Installer(params string[] properties)
        {
            InfilterInstallerHelper installer = new InfilterInstallerHelper();
            // The five properties get empty defaults first, and the test's NAME=value pairs come
            // after them, as in the setup program.
            installer.Context = new InstallContext(null, new[] { "MOSS=", "MOSS_X64=", "SHAREPOINT2010BUILD_X64=", "WSS=", "WSS_X64=" }
                .Concat(properties).ToArray());
            return installer;
        }

        private static Hashtable Install(params string[] properties)
        {
            Hashtable state = new Hashtable();
            Installer(properties).Install(state);
            return state;
        }

        private static void SetPath(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Environment))
            {
                key.SetValue("Path", path, RegistryValueKind.ExpandString);
            }
        }

        private static string GetPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Environment))
            {
                // DoNotExpandEnvironmentNames keeps %SystemRoot% literal, so the result can be
                // compared with OriginalPath as it was written.
                return (string)key.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        private static void AddApplication(string version, string application, params string[] extensions)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Extensions + version + @"\Search\Applications\" + application + ExtensionList))
            {
                for (int i = 0; i < extensions.Length; i++)
                {
                    // Value names are the indexes 0, 1, 2 and so on, which is the form ListOf
                    // prints as index=extension.
                    key.SetValue(i.ToString(), extensions[i]);
                }
            }
        }

        private static string ListOf(string version, string application)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Extensions + version + @"\Search\Applications\" + application + ExtensionList))
            {
                // Sorting the names makes the result independent of the order the registry returns
                // them in. For example, doc at 0 and MMAP at 1 give "0=doc,1=MMAP".
                return string.Join(",", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
            }
        }

        private static void SetProducts(params string[] ids)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Extensions + @"14.0\WSS\InstalledProducts"))
            {
                foreach (string id in ids)
                {
                    // The value names are random and only the data matters, so repeated calls
                    // never overwrite earlier products.
                    key.SetValue(Guid.NewGuid().ToString("B"), id);
                }
            }
        }

        private static string SearchList(string webApplication)
        {
            // Reloads the file rather than keeping a tree, so it sees what the installer saved.
            // Single throws unless exactly one webApplication has that exact url.
            return string.Join(",", System.Xml.Linq.XDocument.Load(Farm).Root.Elements("webApplication")
                .Single(w => (string)w.Attribute("url") == webApplication).Descendants("extension").Select(e => e.Value));
        }

        [Fact]
        public void InstallAppendsItsFolderToPathUnexpandedAndSavesTheOldOne()
        {
            // Every property is empty here, yet the Path is still expected to change.
            Hashtable state = Install();

            Assert.Equal(OriginalPath + ";" + Folder, GetPath());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Environment))
            {
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Path"));
            }
            // The state must record the Path from before the install and whether it was changed,
            // which is what Uninstall and Rollback get back.
            Assert.Equal(OriginalPath, state["previousPath"]);
            Assert.Equal(true, state["changedPath"]);
        }

        [Fact]
        public void FolderAlreadyOnPathInAnyCaseIsNotAddedAndUninstallLeavesPathAlone()
        {
            // The folder is placed first and in upper case, so the installer is expected to match
            // it case-insensitively wherever it stands.
            string path = Folder.ToUpperInvariant() + ";" + OriginalPath;
            SetPath(path);

            Hashtable state = Install();
            Assert.Equal(false, state["changedPath"]);
            Assert.Equal(path, GetPath());

            // With changedPath false, uninstall must not touch the Path.
            Installer().Uninstall(state);
            Assert.Equal(path, GetPath());
        }

        [Fact]
        public void MossWinsOverWssAndAddsToTheSspAdministrationSite()
        {
            // With both MOSS and WSS_X64 set, only the ssp site collection's list gains entries
            // and the 12.0 wss registry list stays unchanged.
            Install("MOSS=1", "WSS_X64=1");

            Assert.Equal("doc,mmap,xmmap", SearchList("http://ssp/"));
            Assert.Equal("doc", SearchList("http://portal/"));
            Assert.Equal("0=doc", ListOf("12.0", "wss"));
        }

        [Fact]
        public void MossWithoutAnSspSiteFailsAndRollbackRestoresThePath()
        {
            // With no sspAdministrationSiteId, the stub yields Guid.Empty, and SPSite(Guid) finds
            // no site and throws FileNotFoundException.
            File.WriteAllText(Farm, "<farm/>");
            InfilterInstallerHelper installer = Installer("MOSS=1");
            Hashtable state = new Hashtable();

            Assert.Throws<FileNotFoundException>(() => installer.Install(state));
            // The Path has already been changed before the throw, so the rollback below has
            // something to undo.
            Assert.NotEqual(OriginalPath, GetPath());
            installer.Rollback(state);

            Assert.Equal(OriginalPath, GetPath());
        }

        [Fact]
        public void Server2010AddsWhatIsNotThereExactlyToEveryWebApplicationWithASiteCollection()
        {
            // The portal list holds MMAP in upper case. The expected result below adds mmap
            // anyway, so the farm check is case-sensitive, while xmmap is not added a second time.
            WriteFarm("<extension>MMAP</extension><extension>xmmap</extension>");

            Install("SHAREPOINT2010BUILD_X64=1");

            Assert.Equal("doc,mmap,xmmap", SearchList("http://ssp/"));
            Assert.Equal("MMAP,xmmap,mmap", SearchList("http://portal/"));
            // The empty web application has no site collection and must keep its list unchanged.
            Assert.Equal("doc", SearchList("http://empty/"));
        }

        [Fact]
        public void FoundationWritesMissingExtensionsInAnyCaseIntoEachApplicationWithAList()
        {
            SetProducts(Foundation);
            AddApplication("14.0", "a", "doc", "MMAP");
            // Application b has no ExtensionList key, and the test expects none to be created for
            // it.
            Registry.LocalMachine.CreateSubKey(Extensions + @"14.0\Search\Applications\b").Close();

            Install();

            // MMAP counts as mmap here, so only xmmap is added, stored under value name 3.
            Assert.Equal("0=doc,1=MMAP,3=xmmap", ListOf("14.0", "a"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Extensions + @"14.0\Search\Applications\b" + ExtensionList));
        }

        [Fact]
        public void WssAddsToItsListsWhenFoundationIsListedWithAServer2010Id()
        {
            // With the second id listed as well, WSS=1 must write to the 12.0 wss list and leave
            // the 14.0 lists alone.
            SetProducts(Foundation, "3FDFBCC8-B3E4-4482-91FA-122C6432805C");
            AddApplication("14.0", "a", "doc");

            Install("WSS=1");

            Assert.Equal("0=doc", ListOf("14.0", "a"));
            Assert.Equal("0=doc,1=mmap,2=xmmap", ListOf("12.0", "wss"));
        }

        [Theory]
        [InlineData("SHAREPOINT2010BUILD_X64=1", "oSearch14")]
        [InlineData("MOSS=1", "oSearch")]
        [InlineData("WSS=1", "SPSearch")]
        public void InstallRestartsTheEditionsSearchServiceThenResetsIis(string property, string service)
        {
            Install(property);

            // The exact order is stop, then start, then iisreset, with nothing else run.
            Assert.Equal(new[] { "net stop " + service, "net start " + service, "iisreset /noforce" }, File.ReadAllLines(CmdLog));
        }

        [Theory]
        [InlineData("SHAREPOINT2010BUILD_X64=1")]
        [InlineData("MOSS_X64=1")]
        [InlineData("WSS=1")]
        public void UninstallRemovesTheFolderAndTheExtensionsByTheSamePath(string property)
        {
            Hashtable state = Install(property);
            // A Path entry added after the install must survive, so uninstall has to remove just
            // the folder rather than restore previousPath.
            SetPath(GetPath() + @";C:\Later");

            Installer(property).Uninstall(state);

            Assert.Equal(OriginalPath + @";C:\Later", GetPath());
            // "mmap" is also part of xmmap, so this check fails if either extension is still in
            // the farm file.
            Assert.DoesNotContain("mmap", File.ReadAllText(Farm));
            Assert.Equal("0=doc", ListOf("12.0", "wss"));
        }
    }
}
