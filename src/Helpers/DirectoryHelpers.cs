/*
 * Two helpers act on directories: one replaces a folder's access rules with a fixed security
 * descriptor, the other deletes everything inside a folder but keeps the folder.
 */
using System.IO;
using System.Security.AccessControl;

namespace WebInstaller.Helpers
{
	internal static class DirectoryHelpers
	{
		/// <summary>
		/// The whole ACL is replaced with the SDDL descriptor. A path that does not exist is left
		/// alone without an error.
		/// </summary>
		public static void SecureDirectoryAccess(string path)
		{
			if (Directory.Exists(path))
			{
				string securityDescriptorStr = "D:PAI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
				var fSecurity = new FileSecurity();
				fSecurity.SetSecurityDescriptorSddlForm(securityDescriptorStr);
				File.SetAccessControl(path, fSecurity);
			}
		}

		/// <summary>
		/// Files go first, then subfolders with their whole contents. A missing path throws from
		/// GetFiles.
		/// </summary>
		public static void EmptyDirectory(string path)
		{
			DirectoryInfo directory = new DirectoryInfo(path);
			foreach (FileInfo file in directory.GetFiles()) file.Delete();
			foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
		}
	}
}
