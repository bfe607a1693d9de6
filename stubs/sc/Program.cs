// Stand-in for Windows' sc.exe, used only off Windows: "sc config <name> start= <word>" writes the
// service's Start and DelayedAutostart values into Mono's registry, where the Service Control Manager
// stand-in (stubs/ServiceProcess) reads them.
using System;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 4 || args[0] != "config" || args[2] != "start=")
        {
            Console.WriteLine("DESCRIPTION: this stand-in knows only: sc config <name> start= <disabled|demand|auto|delayed-auto>");
            return 1;
        }
        int start = args[3] == "disabled" ? 4 : args[3] == "demand" ? 3 : args[3] == "auto" || args[3] == "delayed-auto" ? 2 : 0;
        if (start == 0) { Console.WriteLine("[SC] ChangeServiceConfig FAILED 87:\n\nThe parameter is incorrect."); return 87; }
        using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + args[1], true))
        {
            if (k == null)
            {
                Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
                return 1060;
            }
            k.SetValue("Start", start, RegistryValueKind.DWord);
            k.SetValue("DelayedAutostart", args[3] == "delayed-auto" ? 1 : 0, RegistryValueKind.DWord);
        }
        Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
        return 0;
    }
}
