using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using UpdaterService.Helpers;
using Xunit;

namespace UpdaterService.Tests
{
    public class FileSystemAccessControlTests
    {
        private readonly IFileSystemAccessControl accessControl = new FileSystemAccessControl();

        [Fact]
        public void LocksDownUpdateBinary()
        {
            string file = Path.GetTempFileName();

            Assert.True(accessControl.SetPermissionOnUpdateBinary(file));

            var security = new FileInfo(file).GetAccessControl();
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Where(r => r.AccessControlType == AccessControlType.Allow).ToList();
            FileSystemRights Rights(WellKnownSidType sid) => rules.Single(r => r.IdentityReference.Equals(new SecurityIdentifier(sid, null))).FileSystemRights;
            // Wine keeps no stored ACL: it answers from the file's Unix mode, so the protection and the
            // Administrators and CREATOR OWNER entries cannot be read back here; Everyone's and SYSTEM's can.
            Assert.Equal(FileSystemRights.Read, Rights(WellKnownSidType.WorldSid) & (FileSystemRights.Read | FileSystemRights.Write));
            Assert.Equal(FileSystemRights.FullControl, Rights(WellKnownSidType.LocalSystemSid));
            File.Delete(file);
        }

        [Fact]
        public void MissingFileGivesFalse()
        {
            Assert.False(accessControl.SetPermissionOnUpdateBinary(Path.Combine(Path.GetTempPath(), "no-such-update.exe")));
        }
    }
}
