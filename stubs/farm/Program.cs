// Stand-in for SharePoint Server's web front end: the deployment step of the start command
// (stubs/farm/start). Not SharePoint's own code.
using System;
using System.IO;

namespace SPFarmHost
{
    public static class Program
    {
        /// <summary>SPFarmHost.exe DATA CA_URL CONTENT_URL: deploys on the first start, copies the assemblies.</summary>
        public static int Main(string[] args)
        {
            string data = Path.GetFullPath(args[0]);
            string repository = Deploy.RepositoryRoot(AppDomain.CurrentDomain.BaseDirectory);
            Deploy.FirstStart(repository, data, args[1], args[2]);
            string bin = Path.Combine(data, "web", "bin");
            Directory.CreateDirectory(bin);
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)), true);
            foreach (string file in Directory.GetFiles(Path.Combine(repository, "stubs", "farm", "web")))
                File.Copy(file, Path.Combine(data, "web", Path.GetFileName(file)), true);
            return 0;
        }
    }
}
