/*
 * Loads embedded resources and works out how the add-in was installed, once, in a static
 * constructor. The assembly's file path decides the mode. A path inside the desktop app's
 * resources folder takes its version from the folder name, a store bundle path reads AppVersion
 * from PackageContents.xml two levels up, and any other path is a development build. A failure in
 * that step or in parsing the embedded VERSION number is shown to the user and leaves
 * InitSucceeded false, which OnStartup checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace ElteRo
{

    static class Env
    {
        public static readonly bool InitSucceeded;
        public static readonly bool IsDevel;
        public static readonly bool IsStoreAddIn;
        public static readonly string AppVersion;
        public static readonly int ExporterVersion;
        public static readonly Icon FennorixIcon;
        public static readonly BitmapImage ButtonImageCloud;
        public static readonly BitmapImage ButtonImageComputer;
        public static readonly string OauthResponseTemplate;

        static readonly Regex appProvidedAssemblyPathRegex;
        static readonly Regex storeProvidedAssemblyPathRegex;
        static readonly string localUserDir;

        #region Resource loaders

        static Stream GetResourceStream(string filename)
        {
            // Resource names carry the "ElteRo." prefix. A missing or zero-length resource throws.
            Stream ret = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElteRo." + filename);
            if (ret == null || ret.Length == 0)
            {
                throw new Exception("Cannot find resource " + filename);
            }
            return ret;
        }

        static BitmapImage GetBitmapFromResource(string filename)
        {
            using (Stream ms = GetResourceStream(filename))
            {
                BitmapImage src = new BitmapImage();
                src.BeginInit();
                src.StreamSource = ms;
                // OnLoad reads the image during EndInit, so the bitmap stays usable after the
                // stream is disposed.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.EndInit();
                return src;
            }
        }

        static Icon GetIconFromResource(string filename)
        {
            using (Stream ms = GetResourceStream(filename))
            {
                return new Icon(ms);
            }
        }

        static byte[] GetBytesFromResource(string filename)
        {
            using (Stream resourceStream = GetResourceStream(filename))
            {
                using (BinaryReader binaryReader = new BinaryReader(resourceStream))
                {
                    return binaryReader.ReadBytes((int)resourceStream.Length);
                }
            }
        }

        static string GetStringFromResource(string filename)
        {
            using (Stream resourceStream = GetResourceStream(filename))
            {
                using (StreamReader reader = new StreamReader(resourceStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        static string GetAppVersionFromPackageContents(string path)
        {
            // The null-conditional steps turn a missing root element or attribute into null, which
            // the check below reports.
            string appVersion = XDocument.Load(path)
                .Element("ApplicationPackage")?
                .Attribute("AppVersion")?
                .Value;

            if (appVersion == null)
            {
                throw new Exception("Cannot find AppVersion in PackageContents.xml");
            }

            return appVersion;
        }

        #endregion

        static Env()
        {
            // These loads run before the try block, so a missing resource escapes the catch and
            // does not set InitSucceeded to false.
            FennorixIcon = GetIconFromResource("fennorix.ico");
            ButtonImageCloud = GetBitmapFromResource("button-cloud32.png");
            ButtonImageComputer = GetBitmapFromResource("button-computer32.png");
            OauthResponseTemplate = System.Text.Encoding.UTF8.GetString(GetBytesFromResource("oauth-response-page.html"));

            // Matches paths ending in
            // \Fennorix\app-<version>\resources\revit-exporter\ElteRo-RevitNNNN.dll; group 1
            // captures the version, so a folder app-1.2.3 gives "1.2.3".
            appProvidedAssemblyPathRegex = new Regex(@"^.*\\Fennorix\\app-([^\\]+)\\resources\\revit-exporter\\ElteRo-Revit\d\d\d\d\.dll$");
            // Matches the store bundle layout, which ends in \Contents\NNNN\ElteRo-RevitNNNN.dll.
            storeProvidedAssemblyPathRegex = new Regex(@"^.*\\Contents\\\d\d\d\d\\ElteRo-Revit\d\d\d\d\.dll$");
            localUserDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string assemblyLocation = Assembly.GetExecutingAssembly().Location;

            try
            {
                if (appProvidedAssemblyPathRegex.Match(assemblyLocation).Success)
                {
                    IsDevel = false;
                    IsStoreAddIn = false;
                    AppVersion = appProvidedAssemblyPathRegex.Match(assemblyLocation).Groups[1].Value;
                }
                else if (storeProvidedAssemblyPathRegex.Match(assemblyLocation).Success)
                {
                    IsDevel = false;
                    IsStoreAddIn = true;
                    // From the Contents\NNNN folder, PackageContents.xml is two directories up, at
                    // the bundle root.
                    AppVersion = GetAppVersionFromPackageContents(Path.Combine(
                            Path.GetDirectoryName(assemblyLocation), 
                            "..",
                            "..",
                            "PackageContents.xml"
                        )
                    );
                }
                else
                {
                    IsDevel = true;
                    IsStoreAddIn = false;
                    AppVersion = "devel";
                }

                // The VERSION resource must hold a plain integer. A parse failure lands in the
                // catch below.
                ExporterVersion = Int32.Parse(GetStringFromResource("VERSION"));

                InitSucceeded = true;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", "Eltero initialization error:\n\n" + ex.Message);
                InitSucceeded = false;
            }
        }

        public static string PrepareOAuth2KeySaveFilename()
        {
            string saveDir = Path.Combine(localUserDir, "Fennorix");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // login is harmless.
            Directory.CreateDirectory(saveDir);
            return Path.Combine(saveDir, "revit-exporter.key");
        }
    }

}
