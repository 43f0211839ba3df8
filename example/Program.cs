/*
 * Does the setup program's part for the installer class: it hands the class the five properties
 * (empty where not given), keeps the saved state beside the installer assembly as InstallUtil does,
 * and rolls back an install that throws. Usage: Example [NAME=value ...] [/u]
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using IFilterInstallerHelper;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] properties = { "MOSS=", "MOSS_X64=", "SHAREPOINT2010BUILD_X64=", "WSS=", "WSS_X64=" };
            InfilterInstallerHelper installer = new InfilterInstallerHelper();
            // A later NAME=value overrides the empty default.
            installer.Context = new InstallContext(null, properties.Concat(args.Where(a => a.Contains("="))).ToArray());
            string stateFile = Path.Combine(Path.GetDirectoryName(typeof(InfilterInstallerHelper).Assembly.Location),
                "IFilterInstallerHelper.InstallState");
            BinaryFormatter formatter = new BinaryFormatter();

            if (args.Contains("/u"))
            {
                using (FileStream stream = File.OpenRead(stateFile))
                {
                    installer.Uninstall((IDictionary)formatter.Deserialize(stream));
                }
                File.Delete(stateFile);
                return 0;
            }

            Hashtable state = new Hashtable();
            try
            {
                installer.Install(state);
                installer.Commit(state);
            }
            catch (Exception e)
            {
                installer.Rollback(state);
                Console.Error.WriteLine("Install failed and was rolled back: " + e.Message);
                return 1;
            }
            using (FileStream stream = File.Create(stateFile))
            {
                formatter.Serialize(stream, state);
            }
            return 0;
        }
    }
}
