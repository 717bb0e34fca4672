/*
 * Stand-in for the Windows shell's COM libraries (Windows Script Host's IWshRuntimeLibrary and
 * Shell32), which exist only on Windows. It holds the members FileSystemHelpers calls to create a
 * shortcut. A saved shortcut is a small text file that names its target, arguments and working
 * folder, not the binary .lnk format of Windows.
 */
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        int WindowStyle { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shell32.ShellLinkObject(pathLink);
        }
    }
}

namespace Shell32
{
    public interface IShellLinkDual2
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        void SetIconLocation(string path, int index);
        void Save(object file);
    }

    public class ShellLinkObject : IShellLinkDual2, IWshRuntimeLibrary.IWshShortcut
    {
        private readonly string _file;
        private string _icon;

        public ShellLinkObject(string file)
        {
            _file = file;
        }

        public string Path { get; set; }
        public string TargetPath { get => Path; set => Path = value; }
        public string Arguments { get; set; }
        public int WindowStyle { get; set; }
        public string WorkingDirectory { get; set; }

        public void SetIconLocation(string path, int index)
        {
            _icon = path + "," + index;
        }

        public void Save()
        {
            Save(_file);
        }

        public void Save(object file)
        {
            File.WriteAllLines((string)file, new[]
            {
                "TargetPath=" + Path, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory,
                "WindowStyle=" + WindowStyle, "IconLocation=" + _icon
            });
        }
    }

    public class Shell
    {
        public Folder NameSpace(object directory)
        {
            return Directory.Exists((string)directory) ? new Folder((string)directory) : null;
        }
    }

    public class Folder
    {
        private readonly string _directory;

        public Folder(string directory)
        {
            _directory = directory;
        }

        public FolderItems Items()
        {
            return new FolderItems(_directory);
        }
    }

    public class FolderItems
    {
        private readonly string _directory;

        public FolderItems(string directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// The item of that name (or path) in the folder, or null when there is none.
        /// </summary>
        public FolderItem Item(object name)
        {
            var path = System.IO.Path.Combine(_directory, System.IO.Path.GetFileName((string)name));
            return File.Exists(path) ? new FolderItem(path) : null;
        }
    }

    public class FolderItem
    {
        private readonly string _path;

        public FolderItem(string path)
        {
            _path = path;
        }

        public object GetLink => new ShellLinkObject(_path);
    }
}
