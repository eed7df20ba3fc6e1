/*
 * Wraps System.IO behind IFileSystemService for the license services. GetDataPath resolves the
 * data folder and creates it when needed, while the other members pass straight through to File
 * and Directory, except that ReadAllBytes tolerates a missing file.
 */
using System.IO;

namespace SAPHub.Licensing;

class FileSystemService : IFileSystemService
{
    public string GetDataPath()
    {
        // The data folder sits under the machine-wide application data folder, so it is shared by
        // all users on the machine. SAPHUB_DATA_PATH, when set, names another data folder.
        var appPath = Environment.GetEnvironmentVariable("SAPHUB_DATA_PATH") ??
                      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrodex", "SAPHub", "CalmeRia");

        // An existing folder is returned as it is; otherwise it is created, including any missing
        // parent folders, before the path is returned.
        if(Directory.Exists(appPath))
            return appPath;

        var appDirectory = new DirectoryInfo(appPath);
        appDirectory.Create();

        return appPath;
    }

    public void EnsureDirectoryExists(string path)
    {
        if (Directory.Exists(path)) 
            return;

        Directory.CreateDirectory(path);
    }

    public bool FileExists(string filePath)
    {
        return File.Exists(filePath);
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public IEnumerable<string> GetFiles(string directory, string pattern)
    {
        return Directory.EnumerateFiles(directory, pattern);
    }

    public void WriteAllBytes(string filePath, byte[] data)
    {
        File.WriteAllBytes(filePath, data);
    }
        
    public byte[] ReadAllBytes(string filePath)
    {
        // A missing file yields an empty array instead of an exception, so a read of an absent
        // file ends as an empty License rather than an error.
        if (!FileExists(filePath))
            return [];

        return File.ReadAllBytes(filePath);
    }

    public void FileDelete(string filePath)
    {
        File.Delete(filePath);
    }
}
