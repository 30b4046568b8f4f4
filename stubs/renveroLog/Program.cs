// Stand-in for the log service, which is not in this repository: it only runs until it is told
// to stop with SIGUSR1 or SIGTERM, so that the supervisor has its child to start, watch and end.
using Mono.Unix;
using Mono.Unix.Native;

internal static class Program
{
    private static void Main()
    {
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGUSR1), new UnixSignal(Signum.SIGTERM) });
    }
}
