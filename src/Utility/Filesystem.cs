using System;
using System.IO;
using System.Collections.Generic;
using Shared.Debug;
using System.IO.Compression;

namespace Shared.Utility;

public static class Filesystem
{
    /// <summary>
    /// Returns true if there is a junction or symlink with the supplied path or if checkParent is true there was a parent junction or symlink in the path.
    /// NOTE does not work in linux
    /// </summary>

    public static bool IsLink(string path, bool checkParent = false)
    {
        // A missing path throws FileNotFoundException or DirectoryNotFoundException, both
        // IOException, so it reports false. Other exceptions propagate.
        bool isLink = false;

        try
        {
            isLink = (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;

            // This checks only the immediate parent, because the recursive call passes checkParent
            // as false.
            if (!isLink & checkParent)
            {
                // Can this be a junction/symlink as the parent dir? ... ok, check it.
                isLink = IsLink(new FileInfo(path).Directory.FullName);
            }
        }
        catch (IOException) { }

        return isLink;
    }

    /// <summary>
    /// The path may be a file link or a directory link, so both deletes are tried and each failure
    /// is ignored. Directory.Delete is non-recursive here.
    /// </summary>
    public static void RemoveLinkMaybe(string path)
    {
        try { File.Delete(path); } catch { }
        try { Directory.Delete(path); } catch { }
    }

    /// <summary>
    /// Order matters: remove a link first so the target's contents are untouched, then a file of
    /// the same name, create the directory, and finally reject a link that appeared meanwhile.
    /// </summary>
    public static void CreateDirectory(string path)
    {
        // if this dir exists as a junction/symlink. Remove the link to avoid replacing files in the target dir (that we really want to point to).
        if (IsLink(path))
            RemoveLinkMaybe(path);

        // if this dir exists as a file, remove the file to get a dir.
        if (File.Exists(path))
            File.Delete(path);

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        if (IsLink(path))
            throw new IOException($"Error creating dir: destination exists and is a junction");
    }

    /// <summary>
    /// Recursive copy that overwrites existing files. A failed file is logged and skipped. A link
    /// at the target, or a target that cannot be created, skips that whole subtree.
    /// </summary>
    public static void CopyFiles(string sourceDir, string targetDir)
    {
        if (IsLink(targetDir))
        {
            Log.Dump("Error creating dir: destination exists and is a junction");
            return;
        }

        try
        {
            Directory.CreateDirectory(targetDir);
        }
        catch (Exception ex)
        {
            Log.Dump("Error creating dir '" + ex.Message + "'");
            return;
        }

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            try
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            catch (Exception ex)
            {
                Log.Dump("Error copying file '" + ex.Message + "'");
            }
        }

        foreach (string directory in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(directory);

            if (string.IsNullOrEmpty(dirName))
                continue;

            CopyFiles(directory, Path.Combine(targetDir, dirName));
        }
    }

    /// <summary>
    /// Copies a file, verifies that the sizes of the copied file is same as the original
    /// </summary>
    /// <param name="path"></param>
    /// <param name="newPath"></param>
    /// <param name="expectedSize"></param>
    /// <returns></returns>
    public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
    {
        // attempting to overwrite a link/junction... bad juju
        if (IsLink(newPath, true))
        {
            Log.Warn("Copy failure. Reason: destination dir/file is a junction");
            return false;
        }

        try
        {
            // Without overwrite, an existing newPath makes this throw, so the method returns
            // false.
            File.Copy(path, newPath);
        }
        catch (Exception ex)
        {
            Log.Warn("Copy failure. Reason: '" + ex.Message + ".'");
            return false;
        }

        try
        {
            // The size is compared with the caller's expectedSize, not with the source file.
            long newSize = new FileInfo(newPath).Length;
            var valueMatches = newSize == expectedSize;

            if (!valueMatches)
                Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{newSize}'");

            return valueMatches;
        }
        catch (Exception ex)
        {
            Log.Warn("File info failure. Reason: '" + ex.Message + ".'");
            return false;
        }
    }

    /// <summary>
    /// This is a best effort removal of a file, meant for use in installation cleanup for instance
    /// </summary>
    /// <param name="path"></param>
    public static void RemoveFileIfExists(string path)
    {
        if (!File.Exists(path))
        {
            Log.Debug("Could not locate file in '" + path + "'.");
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not remove file '{path}'. Reason: '{ex.Message}'.");
        }
    }

    /// <summary>
    /// This is a best effort removal of all files in a folder
    /// </summary>
    /// <param name="folderName"></param>
    public static bool RemoveFilesInFolder(string folderName)
    {
        // Returns false when the folder is missing or the listing throws. The folder itself is
        // kept.
        try
        {
            return RemoveFilesInFolder(new DirectoryInfo(folderName));
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not remove target directory '{folderName}' with reason: '{ex.Message}'");
        }
        return false;
    }

    /// <summary>
    /// Empties the folder and then deletes it recursively. The result is false if any file or the
    /// folder itself could not be removed.
    /// </summary>
    public static bool RemoveFolder(string folderName, bool logFileErrors = false)
    {
        DirectoryInfo di = new DirectoryInfo(folderName);

        bool didRemove = RemoveFilesInFolder(di, logFileErrors);

        try
        {
            di.Delete(true);
        }
        catch (Exception ex)
        {
            didRemove = false;

            if (logFileErrors)
                Log.Debug($"Could not remove target directory '{di.Name}' with reason: '{ex.Message}'");
        }

        return didRemove;
    }

    private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
    {
        if (!dirInfo.Exists)
            return false;

        // Contents are not deleted through a link, so the target's files survive, and this counts
        // as success.
        if (IsLink(dirInfo.FullName))
            return true; // It's a junction, let's keep it.

        bool didRemove = true;

        foreach (var fileInfo in dirInfo.GetFiles())
        {
            try
            {
                fileInfo.Delete();
            }
            catch (Exception ex)
            {
                didRemove = false;

                if (logFileErrors)
                    Log.Debug("Could not remove file " + fileInfo.Name + " with reason " + ex.Message);
            }
        }

        foreach (var di in dirInfo.GetDirectories())
        {
            didRemove = RemoveFilesInFolder(di, logFileErrors) && didRemove;
            try
            {
                di.Delete();
            }
            catch (Exception ex)
            {
                didRemove = false;

                if (logFileErrors)
                    Log.Debug("Could not remove directory " + di.Name + " with reason " + ex.Message);
            }
        }

        return didRemove;
    }

    /// <summary>
    /// Names that do not parse as System.Version are ignored. Comparison is numeric, so "1.10"
    /// beats "1.9". On a tie the first directory is kept. Returns null if none parse.
    /// </summary>
    public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
    {
        System.Version maxVersion = null;
        DirectoryInfo maxDir = null;
        foreach (var directory in directories)
        {
            if (System.Version.TryParse(directory.Name, out System.Version version))
            {
                // Comparing with a null maxVersion yields false, so the first parsed version is
                // always taken.
                if (version <= maxVersion)
                    continue;
                maxVersion = version;
                maxDir = directory;
            }
        }

        return maxDir;
    }
    /// <summary>
    /// Creates a directory in the temp directory with a generated guid in the name
    /// </summary>
    /// <returns></returns>
    public static string CreateTempDirectory()
    {
        // GetTempPath ends with a separator, so plain concatenation builds a valid path. The Guid
        // keeps names unique.
        return Directory.CreateDirectory(Path.GetTempPath() + "evsatix_" +
             Guid.NewGuid().ToString()).FullName;
    }

    /// <summary>
    /// Takes a list of paths/directories to include in a zip file
    /// </summary>
    /// <param name="paths"></param>
    /// <returns></returns>
    public static string CreateTempZipFromPaths(IEnumerable<(string path, string label)> paths)
    {
        // The caller owns the returned file. The archive is completed when the using declarations
        // dispose at method exit. Only UnauthorizedAccessException is caught per path; other
        // exceptions propagate.
        var zipPath = Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid().ToString() + ".zip";
        using FileStream stream = new(zipPath, FileMode.Create);
        using ZipArchive archive = new(stream, ZipArchiveMode.Create);
        foreach ((string path, string label) in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    AddDirectoryToZip(archive, path, label);
                }
                else if (File.Exists(path))
                {
                    AddFileToZip(archive, path, label);
                }
                else
                {
                    Log.Info($"{path} does not exist and will not be included in log archive");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error($"Failed to zip: {path}. {ex.Message}");
            }
        }
        return zipPath;
    }

    /// <summary>
    /// Takes only the top-level files; subdirectories are not included. All entries go under
    /// label/.
    /// </summary>
    private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
    {
        foreach (var file in Directory.GetFiles(directory))
        {
            AddFileToZip(archive, file, label);
        }
    }

    private static void AddFileToZip(ZipArchive archive, string file, string label)
    {
        try
        {
            var fileName = Path.GetFileName(file);
            // The entry exists once created, so a failure later in this block leaves an incomplete
            // entry in the archive. The same label and file name twice gives duplicate entry
            // names.
            ZipArchiveEntry entry = archive.CreateEntry(label + "/" + fileName);
            // Convert.ToInt32("664", 8) below is 436 (rw-rw-r--). Unix mode bits sit in the upper
            // 16 bits of ExternalAttributes, hence the shift by 16.
            entry.LastWriteTime = File.GetLastWriteTime(file);
            // Set the file permission to 664
            entry.ExternalAttributes |= Convert.ToInt32("664", 8) << 16;

            using FileStream fileStream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Stream entryStream = entry.Open();
            // The FileShare.ReadWrite open above lets files that another writer still holds open
            // be read.
            fileStream.CopyTo(entryStream);
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to add '{file}' to log archive: {ex.Message}");
        }
    }
}
