/*
 * Creates Windows .lnk shortcuts. It tries the Windows Script Host object first and falls back to
 * the Shell32 link object. The fallback is used when the path contains characters above code 255
 * or the first route fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IWshRuntimeLibrary;
using Shell32;
using File = System.IO.File;

namespace WebInstaller.Helpers.FileSystem
{
	public static class FileSystemHelpers
	{
		/// <summary>
		/// Any existing shortcut is deleted first. A bare file name such as "a.lnk" has an empty
		/// directory, so the method returns false and nothing is created.
		/// </summary>
		public static bool CreateShortcut(string shortCutFile, ProcessStartInfo processInfo)
		{
			if (File.Exists(shortCutFile))
				File.Delete(shortCutFile);

			string directory = Path.GetDirectoryName(shortCutFile);
			// Any character above 255 triggers this, not only Cyrillic letters.
			bool containsCyrillicLetters = shortCutFile.Any(c => c > 255);

			if (!string.IsNullOrWhiteSpace(directory))
			{
				Directory.CreateDirectory(directory);
				if (!containsCyrillicLetters)
				{
					try
					{
						var wsh = new WshShell();
						if (wsh.CreateShortcut(shortCutFile) is IWshShortcut shortcut)
						{
							shortcut.TargetPath = processInfo.FileName;
							shortcut.Arguments = processInfo.Arguments;
							shortcut.WindowStyle = 1;
							shortcut.WorkingDirectory = processInfo.WorkingDirectory;
							shortcut.Save();
							return true;
						}
					}
					catch (Exception) { }
				}

				try
				{
					// The Shell namespace can only return an existing item, so an empty
					// placeholder file is written first and then filled in through the link
					// object.
					File.WriteAllBytes(shortCutFile, new byte[0]);

					var sh = new Shell();
					var shortcutDir = sh.NameSpace(directory);
					FolderItem folderItem = shortcutDir.Items().Item(shortCutFile);
					var lnk = (ShellLinkObject)folderItem.GetLink;
					IShellLinkDual2 linkDual = lnk;
					linkDual.Path = processInfo.FileName;
					linkDual.Arguments = processInfo.Arguments;
					linkDual.WorkingDirectory = processInfo.WorkingDirectory;
					linkDual.SetIconLocation(processInfo.FileName, 0);
                    linkDual.Save(shortCutFile);

					// A file still empty after saving means the link was never written. The
					// placeholder is removed and false is returned.
					if (File.ReadAllBytes(shortCutFile).Length == 0)
                    {
                        File.Delete(shortCutFile);
                        return false;
                    }
                    
                    return true;
				}
				catch (Exception)
				{
					// The placeholder is removed, as after a save that wrote nothing.
					if (File.Exists(shortCutFile))
						File.Delete(shortCutFile);
				}
			}

		    return false;
		}
	}
}
