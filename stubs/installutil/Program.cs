// Stand-in for the framework's InstallUtil.exe: "mono installutil.exe <assembly>..." installs the services of
// the assemblies named, through the System.Configuration.Install stand-in.
using System.Configuration.Install;

internal static class Program
{
    private static void Main(string[] args)
    {
        ManagedInstallerClass.InstallHelper(args);
    }
}
