/*
 * Locks down the access control list of a downloaded update file so that only a fixed set of
 * well-known Windows accounts hold explicit rights to it. The single method checks that the file
 * exists, reads its current security descriptor, cuts off inheritance from the parent folder, sets
 * four allow rules and writes the descriptor back. Every outcome is reported as a boolean and
 * logged through log4net rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

using log4net;

namespace UpdaterService.Helpers
{
    public class FileSystemAccessControl : IFileSystemAccessControl
    {
        #region Private Member Variables

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public Interface Methods

        /// <summary>
        /// Returns true only after the new ACL has been written; a missing file or any exception
        /// along the way yields false.
        /// </summary>
        public bool SetPermissionOnUpdateBinary(string filePath)
        {
            //give read access to Everyone
            //give full control to Administrator
            //give full control to LocalSystem
            //give delete access to creator owner
            //deny all other access
            try
            {
                Log.Info("Trying to set file access permission on: " + filePath);
                if (false == File.Exists(filePath))
                {
                    Log.Error("Update file not found at file path: " + filePath);
                    return false;
                }

                FileSecurity updateFileSecurity = new FileInfo(filePath).GetAccessControl();
                // isProtected stops the parent folder's rules from flowing in, and
                // preserveInheritance false discards the inherited entries instead of copying them
                // in as explicit rules.
                updateFileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                // A null domain SID is accepted here because these well-known accounts are not
                // tied to a domain.
                SecurityIdentifier everyOne = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                SecurityIdentifier builtinAdminGrp = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);

                FileSystemAccessRule accessRuleEveryone = new FileSystemAccessRule(everyOne, FileSystemRights.Read,
                    InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                FileSystemAccessRule accessRuleBuiltinAdminGrp = new FileSystemAccessRule(builtinAdminGrp, FileSystemRights.FullControl,
                    InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                FileSystemAccessRule accessRuleLocalSystem = new FileSystemAccessRule(localSystem, FileSystemRights.FullControl,
                    InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                FileSystemAccessRule ruleCreatorOwner = new FileSystemAccessRule(creatorOwner,
                     FileSystemRights.ReadData |
                     FileSystemRights.ReadExtendedAttributes |
                     FileSystemRights.ExecuteFile |
                     FileSystemRights.ReadAttributes |
                     FileSystemRights.Delete |
                     FileSystemRights.ReadPermissions,
                     InheritanceFlags.None,
                     PropagationFlags.None,
                     AccessControlType.Allow);

                // SetAccessRule replaces any existing Allow rule for the same identity instead of
                // adding to it, so running this again leaves the same rights for these four
                // accounts.
                updateFileSecurity.SetAccessRule(accessRuleEveryone);
                updateFileSecurity.SetAccessRule(accessRuleBuiltinAdminGrp);
                updateFileSecurity.SetAccessRule(accessRuleLocalSystem);
                updateFileSecurity.SetAccessRule(ruleCreatorOwner);

                // Changes exist only in memory until this write; a lack of rights to change the
                // ACL throws here and lands in the catch.
                new FileInfo(filePath).SetAccessControl(updateFileSecurity);
                Log.Info("File access permission set on: " + filePath);
                return true;

            }
            catch (Exception ex )
            {
                // The exception is logged and swallowed, so callers see only the false result.
                Log.Error("Error while trying to set file access permission on: " + filePath, ex);                
            }
            return false;
        }
        #endregion
    }
}
