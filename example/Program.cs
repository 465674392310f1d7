// The example: started as `dotnet run --project example -- <command>`.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument, or any word other than "license" and "sdk", the host example runs.
            string command = args.Length > 0 ? args[0] : string.Empty;
            switch (command)
            {
                case "license": return LicenseExample.Run(args);
                case "sdk": return SdkExample.Run();
                default: return HostExample.Run();
            }
        }
    }
}
