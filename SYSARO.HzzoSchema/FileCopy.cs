/*
 * Wraps a database file so it can be changed as a timestamped working copy and later swapped over
 * the original, with the original kept as a backup. The one-argument constructor makes a read-only
 * wrapper that copies nothing and leaves the copy and backup paths empty. The two-argument
 * constructor copies the file at once. After the copy has been updated, the caller either calls
 * ReplaceOriginal to install it or Delete to discard it.
 */
using System.IO;
using System;
using SYSARO.HzzoAgentLib;

namespace SYSARO.HzzoSchema;

internal class FileCopy
{
    public readonly string OriginalFilePath;
    public readonly string CopyFilePath;
    public readonly string OriginalBackupFilePath;
    public readonly bool ReadOnly;
    /// <summary>
    /// Set by the caller only once the whole install script has run on the copy; cleanup uses it to
    /// choose between deleting the copy and keeping it.
    /// </summary>
    public bool Succeeded = false;

    public string OriginalSchemaName
        => Path.GetFileNameWithoutExtension(OriginalFilePath);
    public string CopySchemaName
        => Path.GetFileNameWithoutExtension(CopyFilePath);
    public string OriginalBackupSchemaName
        => Path.GetFileNameWithoutExtension(OriginalBackupFilePath);

    public FileCopy(string filePath)
    {
        OriginalFilePath = filePath;
        CopyFilePath = "";
        OriginalBackupFilePath = "";
        ReadOnly = true;
    }

    public FileCopy(string token, string filePath)
    {
        string folder = Path.GetDirectoryName(filePath) ?? throw new UnexpectedException();
        string file = Path.GetFileNameWithoutExtension(filePath);
        string extension = Path.GetExtension(filePath);
        string tokenPart = string.IsNullOrWhiteSpace(token) ? "" : "." + token;
        // The stamp has one-second resolution, so a second run in the same second gets the same
        // copy name, and File.Copy without overwrite then throws because the target exists.
        string stampedName = $"{file}{tokenPart}.{DateTime.Now:yyyyMMdd-HHmmss}";
        string tempFile = stampedName + extension;
        string backupFile = stampedName + ".bak" + extension;
        OriginalFilePath = filePath;
        CopyFilePath = Path.Combine(folder, tempFile);
        OriginalBackupFilePath = Path.Combine(folder, backupFile);
        File.Copy(OriginalFilePath, CopyFilePath);
        ReadOnly = false;
    }

    public void ReplaceOriginal()
    {
        if (ReadOnly) throw new UnexpectedException();
        // File.Replace moves the copy onto the original path and renames the original to the
        // backup path, so afterwards the copy path no longer exists.
        File.Replace(CopyFilePath, OriginalFilePath, OriginalBackupFilePath);
    }

    public bool Delete()
    {
        if (!File.Exists(CopyFilePath))
            return false;
        File.Delete(CopyFilePath);
        return true;
    }
}
