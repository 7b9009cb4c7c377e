/*
 * Lets callers restrict an update file's ACL through an abstraction.
 */
namespace UpdaterService.Helpers
{
    public interface IFileSystemAccessControl
    {
        bool SetPermissionOnUpdateBinary(string filePath);
    }
}
