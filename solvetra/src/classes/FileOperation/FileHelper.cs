/*
 * Small path helpers that pick PDF or non-PDF files from a folder, or list a folder's file names
 * as one string.
 */
using System;
using System.IO;
using System.Linq;

namespace solvetra.classes.FileOperation
{
    public static class FileHelper
    {
        public static bool IsPdfFile(string path)
        {
            // Compares only the extension and ignores case, so a.PDF counts and a.pdf.txt does
            // not.
            return String.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public static string[] GetPdfFilesFromDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return new string[0];
            }

            return Directory.GetFiles(path, "*.pdf");
        }

        public static string GetFileNamesFromDirectory(string path, string searchPattern, string separator = ", ", string beforeFileName = "")
        {
            if (!Directory.Exists(path))
            {
                return string.Empty;
            }
            string[] files = Directory.GetFiles(path, searchPattern);
            // With files a.xml and b.xml, pattern "*.xml" and beforeFileName "- ", this gives "-
            // a.xml, - b.xml"; a folder with no matches gives an empty string.
            return string.Join(separator, files.Select(x => beforeFileName + Path.GetFileName(x)));
        }

        public static string[] GetNonPdfFiles(string path)
        {
            // Unlike the methods above, this does not check that the folder exists, so
            // Directory.GetFiles throws DirectoryNotFoundException when it is missing.
            return Directory.GetFiles(path)
                .Where(file => !IsPdfFile(file))
                .ToArray();
        }
    }
}
