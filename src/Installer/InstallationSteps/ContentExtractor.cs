/*
 * Unpacks a downloaded .zip or .7z archive into the installation directory on a thread-pool task,
 * reporting percent progress as entries finish. The file extension alone picks the reader, and any
 * other extension gives false without extracting. Progress is weighted by uncompressed byte size,
 * not entry count. The source archive is deleted once extraction ends, whether it succeeded or
 * not.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace WebInstaller.Installer.InstallationSteps
{
    public class ContentExtractor : IInstallerStep
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _installationPath;

        public ContentExtractor(string installationPath)
        {
            _installationPath = installationPath;
        }

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public InstallationStep InstallationStep()
        {
            return Installer.InstallationStep.CopyingFiles;
        }

        public Task<bool> ExtractFiles(string sourceArchive, CancellationToken token)
        {
            // The token is only passed to Task.Run, so it can stop the work from starting, but a
            // running extraction never checks it.
            return Task.Run(() =>
            {
                Directory.CreateDirectory(_installationPath);
                IArchive archive = null;
                Log.Info("Extracting " + sourceArchive);

                // The switch compares case-sensitively, so a file ending in ".ZIP" matches neither
                // case and the method returns false.
                switch (Path.GetExtension(sourceArchive))
                {
                    case ".zip":
                        archive = ZipArchive.Open(sourceArchive);
                        break;
                    case ".7z":
                        archive = SevenZipArchive.Open(sourceArchive);
                        break;
                }

                if (archive == null)
                {
                    return false;
                }

                try
                {
                    // Directory entries are left out so they add nothing to the total. For
                    // example, files of 300 and 700 bytes give 1000, and after the first one
                    // finishes progress is round(300 / 1000 * 100) = 30.
                    var totalSize = archive.Entries.Where(e => !e.IsDirectory).Sum(e => e.Size);
                    double currentSize = 0;
                    var lastProgress = -1;
                    archive.EntryExtractionEnd += (sender, entry) =>
                    {
                        currentSize += entry.Item.Size;
                        var progress = (int)Math.Round(currentSize / totalSize * 100);
                        // An event is raised only when the rounded percentage changes, so many
                        // small files within the same percent produce a single report.
                        if (lastProgress != progress)
                        {
                            lastProgress = progress;
                            OnInstallationProgressChanged?.Invoke(InstallationStep(), progress);
                        }
                    };

                    archive.WriteToDirectory(_installationPath, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                    return true;
                }
                catch
                {
                    // Any failure during extraction is returned as false rather than faulting the
                    // task.
                    return false;
                }
                finally
                {
                    archive.Dispose();
                    File.Delete(sourceArchive);
                }
            }, token);
        }
    }
}
