using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

public static class FileHelper {

    /// <summary>
    /// Looks only at the top level of the directory. Extensions are matched case-insensitively
    /// against FileInfo.Extension, which includes the dot, so pass ".png" rather than "png". The
    /// skip text is a case-sensitive substring test on the file name.
    /// </summary>
    public static IEnumerable<FileInfo> GetFilePathsOfTypes(string directory, string[] extensions, string skipFileNamesContaining = "") {
        DirectoryInfo dir = new DirectoryInfo(directory);
        HashSet<string> allowedExtensions = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
        return dir.GetFiles()
                   .Where(f => allowedExtensions.Contains(f.Extension) && (string.IsNullOrEmpty(skipFileNamesContaining) || !f.Name.Contains(skipFileNamesContaining)));
    }

    public static void CopyDirectory(string sourcePath, string destinationPath, bool overwrite=true) {      
        if (!Directory.Exists(destinationPath)) {
            Directory.CreateDirectory(destinationPath);
        }

        // Recreates every subfolder first so each File.Copy below has an existing parent.
        // Destination paths come from string Replace, so every occurrence of sourcePath is
        // swapped: "C:/a/x" with source "C:/a" and destination "C:/b" becomes "C:/b/x".
        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories)) {
            Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));
        }

        foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories)) {
            string destFilePath = filePath.Replace(sourcePath, destinationPath);
            // When overwrite is false, existing destination files are skipped instead of letting
            // File.Copy throw.
            if(overwrite || !File.Exists(destFilePath)) {
                File.Copy(filePath, destFilePath, overwrite);
            }
        }

    }

    public static void WipeDirectoryContents(string target_dir) {
        try {
            // Any exception during the wipe is caught here and shown in an error popup instead of
            // being rethrown.
            WipeDirectoryContents(target_dir, string.Empty);
        } catch (Exception e) {
            PopupManager.Instance.ShowErrorPanel("Could not clear directory.", e.Message, PopupManager.Instance.MegascansLogo, null, null);
        }
    }

    /// <summary>
    /// The kept file is matched by name only, so a keepFile path in another folder still spares the
    /// file of the same name here. Subdirectories are always deleted recursively, even when a file
    /// is kept.
    /// </summary>
    public static void WipeDirectoryContents(string target_dir, string keepFile) {
        DirectoryInfo dir = new DirectoryInfo(target_dir);

        if (!string.IsNullOrEmpty(keepFile)) {
            FileInfo keep = new FileInfo(keepFile);
            //delete only the File in the directory
            foreach (FileInfo file in dir.GetFiles()) {
                if (file.Name != keep.Name) {
                    UnityEngine.Debug.Log("Deleting file : " + file.Name);
                    // Resetting the attributes clears read-only so Delete can remove the file.
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                } else {
                    UnityEngine.Debug.Log("Keeping file : " + file.Name);
                }
                
            }
        } else {
            foreach (FileInfo file in dir.GetFiles()) {
                UnityEngine.Debug.Log("Deleting file : " + file.Name);
                file.Delete();
            }
        }

        //delete the directories
        foreach (DirectoryInfo subDir in dir.GetDirectories()) {
            UnityEngine.Debug.Log("Deleting directory : " + subDir.Name);
            subDir.Delete(true);
        }
    }

    public static void CopyAllFiles(string sourceDirectory, string destinationDirectory, string searchPattern = "") {
        if (!Directory.Exists(destinationDirectory)) {
            Directory.CreateDirectory(destinationDirectory);
        }

        // The search pattern works as a name prefix: "tex" becomes "tex*", and an empty pattern
        // matches every file. Only the top level is copied, and existing files are overwritten.
        string[] files = Directory.GetFiles(sourceDirectory, searchPattern + "*");

        foreach (string file in files) {
            string fileName = Path.GetFileName(file);
            string destinationPath = Path.Combine(destinationDirectory, fileName);
            File.Copy(file, destinationPath, true);
        }
    }
    public static void CopyURIToDirectory(string sourceDirectory, string uri, string destinationFolder) {
        string filePath = Path.Combine(sourceDirectory, uri);
        // A missing source file is skipped without error. The destination folder must already
        // exist.
        if (File.Exists(filePath)) {
            string fileName = Path.GetFileName(filePath);
            File.Copy(filePath, Path.Combine(destinationFolder, fileName), true);
        }
    }

    public static void MoveDirectory(string oldPath, string newPath) {

        // Just move the directory.
        if (!Directory.Exists(newPath)) {
            // When the target is missing, the whole tree is moved in one step. Otherwise the two
            // folders are merged without overwriting.
            Directory.Move(oldPath, newPath);
        } else {
            // Exists already -- move the contents.
            MoveContentsOfDirectory(oldPath, newPath, false);
        }
    }

    public static void MoveContentsOfDirectory(string source, string target, bool overwrite=false) {

        foreach (var file in Directory.EnumerateFiles(source)) {
            var dest = Path.Combine(target, Path.GetFileName(file));
            // An existing target file wins unless overwrite is set; else the source file is deleted, not moved over it.
            if (overwrite && File.Exists(dest)) File.Delete(dest);
            if (!File.Exists(dest)) {
                // With overwrite false, an existing target file is kept and the source copy is
                // discarded.
                File.Move(file, dest);
            } else {
                File.Delete(file);
            }
        }

        foreach (var folder in Directory.EnumerateDirectories(source)) {
            var dest = Path.Combine(target, Path.GetFileName(folder));
            // Each subfolder goes through MoveDirectory, so nested folders are either moved whole
            // or merged recursively. This leaves the source empty, which the non-recursive
            // Directory.Delete below requires.
            MoveDirectory(folder, dest);
        }

        Directory.Delete(source);
    }

    public static byte[] ReadImageFile(string imageLocation) {
        byte[] ImageData = null;
        FileInfo fileInfo = new FileInfo(imageLocation);
        // The length is measured before the file is opened, and exactly that many bytes are read.
        long ByteLength = fileInfo.Length;
        using (FileStream fileStream = new FileStream(imageLocation, FileMode.Open, FileAccess.Read)) {
            BinaryReader binaryReader = new BinaryReader(fileStream);
            ImageData = binaryReader.ReadBytes((int)ByteLength);
        }
        return ImageData;
    }
}
