using System;
using Mono.Unix.Native;

namespace Hosting
{
    /// <summary>
    /// Switches a forked child, before it runs another program, to a system user.
    /// </summary>
    internal static class EnvironmentLoader
    {
        /// <summary>
        /// Takes the group, then the user id of that user, and sets HOME, USER and LOGNAME from
        /// its entry; with changeFolder true the child also moves to its home folder. False when
        /// the user is unknown or a switch fails.
        /// </summary>
        public static bool Load(string user, bool changeFolder)
        {
            Passwd entry = Syscall.getpwnam(user);
            if (entry == null)
            {
                return false;
            }

            if (Syscall.setgid(entry.pw_gid) != 0 || Syscall.setuid(entry.pw_uid) != 0)
            {
                return false;
            }

            Environment.SetEnvironmentVariable("HOME", entry.pw_dir);
            Environment.SetEnvironmentVariable("USER", entry.pw_name);
            Environment.SetEnvironmentVariable("LOGNAME", entry.pw_name);
            if (changeFolder)
            {
                Syscall.chdir(entry.pw_dir);
            }
            return true;
        }
    }
}
