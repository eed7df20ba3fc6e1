/*
 * Abstracts the file access that license loading, saving and lookup go through.
 */
using System.Collections.Generic;

namespace SAPHub.Licensing;

public interface IFileSystemService
{
    /// <summary>
    /// Folder holding the SAP_&lt;id&gt;.lic and customer_license.lic files.
    /// </summary>
    string GetDataPath();
    bool FileExists(string filePath);
    byte[] ReadAllBytes(string filePath);
    void EnsureDirectoryExists(string path);
    void WriteAllBytes(string filePath, byte[] data);
    void FileDelete(string filePath);
    bool DirectoryExists(string path);
    /// <summary>
    /// Takes a wildcard pattern; the license service passes SAP_*.lic.
    /// </summary>
    IEnumerable<string> GetFiles(string directory, string pattern);
}
