// Stand-in for SharePoint Server's web front end: the start command. Not SharePoint's own code.
using System;

namespace SPFarmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
