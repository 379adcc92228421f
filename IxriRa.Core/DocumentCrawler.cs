using System;
using System.Collections.Generic;
using System.IO;

namespace IxriRa.Core;

public class DocumentCrawler
{
    // We use a HashSet for lightning-fast extension lookups (O(1) time complexity)
    private readonly HashSet<string> _supportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".docx", ".txt",
        // Slovak e-signature (ASiC-E) container.
        ".asice"
    };

    /// <summary>
    /// Returns matches depth-first, with each folder's files before its subfolders. Returns an
    /// empty list when the root is missing. Unreadable folders are skipped without failing the
    /// whole scan.
    /// </summary>
    public List<string> FindProcessableFiles(string rootPath)
    {
        var validFiles = new List<string>();

        // Use the extended-length path prefix for drive paths
        if (!rootPath.StartsWith(@"\\?\") && rootPath.Contains(":\\"))
        {
            rootPath = @"\\?\" + rootPath;
        }

        if (!Directory.Exists(rootPath))
        {
            Console.WriteLine($"[CRAWLER_ERROR] The directory {rootPath} does not exist or is unplugged.");
            return validFiles;
        }

        ScanDirectorySafely(rootPath, validFiles);

        // Strip the extended-length prefix before returning
        for (int i = 0; i < validFiles.Count; i++)
        {
            // Every found path inherits the root's prefix, and Substring(4) removes exactly its
            // four characters.
            if (validFiles[i].StartsWith(@"\\?\"))
            {
                validFiles[i] = validFiles[i].Substring(4);
            }
        }

        return validFiles;
    }

    private void ScanDirectorySafely(string currentDirectory, List<string> validFiles)
    {
        // STEP 1: Safely read files in the current folder
        string[] filesInCurrentDir = Array.Empty<string>();
        // Files and subfolders are read in separate try blocks, so a failed file listing does not
        // stop recursion.
        try
        {
            filesInCurrentDir = Directory.GetFiles(currentDirectory);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission denied. We just skip it and move on.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Could not read files in {currentDirectory}: {ex.Message}");
        }

        foreach (var file in filesInCurrentDir)
        {
            try
            {
                var ext = Path.GetExtension(file);
                // GetExtension includes the dot and the set ignores case, so "X.PDF" matches. A
                // file without an extension yields "" and is skipped.
                if (_supportedExtensions.Contains(ext))
                {
                    validFiles.Add(file);
                }
            }
            catch
            {
                // Ignore corrupted path strings
            }
        }

        // STEP 2: Safely read subdirectories and recurse
        string[] subDirectories = Array.Empty<string>();
        try
        {
            subDirectories = Directory.GetDirectories(currentDirectory);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission denied to read subfolders. Fail safely and ignore.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Could not read subfolders in {currentDirectory}: {ex.Message}");
        }

        foreach (var subDir in subDirectories)
        {
            ScanDirectorySafely(subDir, validFiles);
        }
    }
}
