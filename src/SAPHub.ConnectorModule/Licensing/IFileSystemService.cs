using System.Collections.Generic;
using System.IO;

namespace SAPHub.Licensing;

/// <summary>
/// Abstract interface for file system operations needed by licensing components.
/// Enables dependency injection and testability.
/// </summary>
public interface IFileSystemService
{
    /// <summary>
    /// Gets the data path for license files.
    /// </summary>
    /// <returns>The data directory path.</returns>
    string GetDataPath();

    /// <summary>
    /// Checks if a file exists at the specified path.
    /// </summary>
    /// <param name="filePath">Path to check.</param>
    /// <returns>True if file exists, false otherwise.</returns>
    bool FileExists(string filePath);

    /// <summary>
    /// Gets files matching a pattern in a directory.
    /// </summary>
    /// <param name="directory">Directory to search.</param>
    /// <param name="pattern">Search pattern (e.g. "*.json").</param>
    /// <returns>Collection of file paths.</returns>
    IEnumerable<string> GetFiles(string directory, string pattern);

    /// <summary>
    /// Reads all bytes from a file.
    /// </summary>
    /// <param name="filePath">File path.</param>
    /// <returns>File contents as byte array.</returns>
    byte[] ReadAllBytes(string filePath);

    /// <summary>
    /// Ensures a directory exists, creating it if necessary.
    /// </summary>
    /// <param name="path">Directory path.</param>
    void EnsureDirectoryExists(string path);

    /// <summary>
    /// Writes all bytes to a file.
    /// </summary>
    /// <param name="filePath">File path.</param>
    /// <param name="data">Data to write.</param>
    void WriteAllBytes(string filePath, byte[] data);

    /// <summary>
    /// Deletes a file.
    /// </summary>
    /// <param name="filePath">File path.</param>
    void FileDelete(string filePath);

    /// <summary>
    /// Checks if a directory exists.
    /// </summary>
    /// <param name="path">Directory path.</param>
    /// <returns>True if directory exists, false otherwise.</returns>
    bool DirectoryExists(string path);

}
