// Stand-in for WindowsIdentity, whose Owner Mono does not implement (NotImplementedException): the owner is the
// current Unix user, as the SID S-1-22-1-<uid>. Compiled into the library only where the build does not run on Windows.
using Mono.Unix.Native;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        public SecurityIdentifier Owner
        {
            get { return new SecurityIdentifier("S-1-22-1-" + Syscall.getuid()); }
        }
    }
}
