// Stand-in for the ASP.NET state service, which is not in this repository: it checks that the
// settings file it is given in ASP_STATE_CONFIG_FILE exists, exiting with 1 when it does not, and
// then runs until it is killed. It keeps no session state.
using System;
using System.IO;
using System.Threading;

internal static class Program
{
    private static int Main()
    {
        if (!File.Exists(Environment.GetEnvironmentVariable("ASP_STATE_CONFIG_FILE") ?? ""))
        {
            return 1;
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
