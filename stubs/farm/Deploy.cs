// Stand-in for SharePoint Server's solution deployment: copies the parts' mapped files into the
// hive of a data folder and writes the farm's settings. Not SharePoint's own code.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SPFarmHost
{
    public static class Deploy
    {
        /// <summary>The checkout's root: the folder that holds the solution file.</summary>
        public static string RepositoryRoot(string start)
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (dir.GetFiles("ElnoVik.DocumentAutoTitle.sln*").Length > 0) return dir.FullName;
            throw new DirectoryNotFoundException("No checkout above " + start);
        }

        /// <summary>
        /// On the first start: the farm's settings and the hive (Layouts to TEMPLATE/LAYOUTS, ADMIN to
        /// TEMPLATE/ADMIN, Features/X to TEMPLATE/FEATURES/&lt;assembly&gt;_X), with the installed solution's
        /// version, as SharePoint's solution installer records it. Later starts keep both.
        /// </summary>
        public static void FirstStart(string repository, string dataFolder, string caUrl, string contentUrl)
        {
            Directory.CreateDirectory(dataFolder);
            string settings = Path.Combine(dataFolder, "settings.xml");
            if (File.Exists(settings)) return;
            string template = Path.Combine(dataFolder, "hive", "TEMPLATE");
            foreach (string project in Directory.GetFiles(repository, "*.csproj", SearchOption.AllDirectories))
            {
                string part = Path.GetDirectoryName(project);
                if (Path.GetDirectoryName(part) != repository) continue;
                string assembly = Path.GetFileNameWithoutExtension(project);
                foreach (string dir in Directory.GetDirectories(part, "*", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(dir);
                    if (name == "Layouts") Copy(dir, Path.Combine(template, "LAYOUTS"));
                    else if (name == "ADMIN") Copy(dir, Path.Combine(template, "ADMIN"));
                    else if (name == "Features")
                        foreach (string feature in Directory.GetDirectories(dir))
                            Copy(feature, Path.Combine(template, "FEATURES", assembly + "_" + Path.GetFileName(feature)));
                }
            }
            Copy(Path.Combine(repository, "stubs", "farm", "hive"), template);
            new XElement("Farm", new XAttribute("Id", "6f1c2b3a-0d4e-4f5a-9b6c-7d8e9f0a1b2c"),
                new XElement("Server", new XAttribute("Id", "11111111-2222-4333-8444-555555555501"), new XAttribute("Name", "SP-WFE1"), new XAttribute("Local", true)),
                new XElement("Server", new XAttribute("Id", "11111111-2222-4333-8444-555555555502"), new XAttribute("Name", "SP-WFE2")),
                new XElement("CentralAdministration", new XAttribute("Url", caUrl), new XAttribute("Id", "22222222-3333-4444-8555-666666666601")),
                new XElement("ContentSite", new XAttribute("Url", contentUrl), new XAttribute("Id", "22222222-3333-4444-8555-666666666602"),
                    new XElement("DocumentLibrary", new XAttribute("Title", "Documents")),
                    new XElement("DocumentLibrary", new XAttribute("Title", "Reports"))),
                new XElement("User", new XAttribute("Name", "farmadmin"), new XAttribute("FarmAdministrator", true)),
                new XElement("User", new XAttribute("Name", "reader")),
                new XElement("Solution", new XAttribute("Id", "777ef513-f5f3-459f-a15a-67884894eb13"), new XAttribute("Version", "1.0.1.0"))).Save(settings);
        }

        static void Copy(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".cs")))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
