// Stand-in for the installed ProfileUnity.Host.exe, the program whose upgrade CanUpgrade checks.
// Its file version is MSBuild's Version. Its /canupgrade licence-support check always refuses:
// exit code 0 means "can't upgrade", 1 would mean "can upgrade".
using System;
using System.Linq;

namespace ProfileUnity.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Contains("/canupgrade"))
            {
                Console.WriteLine("License support does not allow an upgrade.");
            }
            return 0;
        }
    }
}
