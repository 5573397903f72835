/*
 * Grants a fixed security identifier extra rights on a file or a directory. Each method reads the
 * access control list, adds one allow rule and writes the list back. For a file the rule is
 * Modify. For a directory it is a set of read, write, delete and attribute rights that is
 * inherit-only, so it applies to the files and subfolders inside but not to the directory itself.
 * There is no catch, so a missing path or refused access raises an exception in the caller.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
 
namespace Evritra.QualityStats.Services.FileAndDirectroryPermissions
{
    internal static class PermissionManager
    {
        public static void SetFileModifyByAll(string targetFile)
        {
            FileSecurity fSecurity = File.GetAccessControl(targetFile);
            SecurityIdentifier usersSid = new SecurityIdentifier("S-1-5-32-545");
            fSecurity.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(targetFile, fSecurity);
        }

        public static void SetDirectoryModifyByAll(string targetDirectory)
        {
            var dir = new DirectoryInfo(targetDirectory);
            DirectorySecurity dSecurity = dir.GetAccessControl();
            SecurityIdentifier usersSid = new SecurityIdentifier("S-1-5-32-545");
            dSecurity.AddAccessRule(new FileSystemAccessRule(usersSid,
                FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ExecuteFile | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ReadPermissions, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly, AccessControlType.Allow));
            dir.SetAccessControl(dSecurity);
        }
    }
}
