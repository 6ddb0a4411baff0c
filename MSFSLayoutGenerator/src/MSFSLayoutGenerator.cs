/*
 * Integer-backed choice of None (zero), MSFS2020 or MSFS2024.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

public static class MSFSLayoutGenerator
{
    /// <summary>
    /// Pascal-cased counterpart of LayoutRoot; without JsonPropertyName attributes it would
    /// serialize as "Content", "Path", "Size" and "Date".
    /// </summary>
    public class Layout
    {
        public List<Content> Content { get; set; } = new List<Content>();
    }

    public class Content
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public long Date { get; set; }
    }

    public static class LayoutGeneratorService
    {
        /// <summary>
        /// Returns false if the path's directory is missing or if any exception is thrown;
        /// otherwise it returns true after layout.json is written, whether or not the manifest was
        /// updated.
        /// </summary>
        public static bool GenerateMSFSLayout(string layoutJsonPath)
        {
            try
            {
                string rootFolder = Path.GetDirectoryName(layoutJsonPath);
                // GetDirectoryName yields null or empty for a root path or a bare file name, and
                // both cases stop here.
                if (string.IsNullOrEmpty(rootFolder) || !Directory.Exists(rootFolder))
                {
                    return false;
                }

                // Build the data model
                LayoutRoot root = new LayoutRoot();
                // Accumulates the value later written as total_package_size.
                long totalSize = 0;

                // Includes subfolders and any layout.json from an earlier run, which the check
                // below skips.
                string[] files = Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories);

                // Created once and shared by layout.json and the manifest
                var jsonSerializerOptions = new JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping 
                };

                foreach (string filePath in files)
                {
                    // Top-level files come back as a bare name, so only a root-level layout.json
                    // or manifest.json matches the checks below; a path such as "sub/layout.json"
                    // is listed as content.
                    string relativePath = GetRelativePath(filePath, rootFolder);

                    var fileInfo = new FileInfo(filePath);

                    // Skip metadata files from the content list
                    if (relativePath.Equals("layout.json", StringComparison.OrdinalIgnoreCase) || 
                        relativePath.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
                        relativePath.StartsWith("_CVT_", StringComparison.OrdinalIgnoreCase))
                    {
                        // The current manifest length is counted now; UpdateManifestSize later
                        // adds the difference once the manifest is rewritten.
                        if (relativePath.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                        {
                            totalSize += fileInfo.Length;
                        }
                        continue; 
                    }
                    else
                    {
                        // Add entry using the class model
                        root.content.Add(new ContentEntry
                        {
                            path = relativePath,
                            size = fileInfo.Length,
                            date = fileInfo.LastWriteTimeUtc.ToFileTimeUtc()
                        });
                        // The date is ToFileTimeUtc, a count of 100-nanosecond ticks since 1601
                        // UTC.
                        totalSize += fileInfo.Length;
                    }
                }

                // Serialize to JSON
                string jsonOutput = JsonSerializer.Serialize(root, jsonSerializerOptions);

                // Write layout.json
                File.WriteAllText(layoutJsonPath, jsonOutput.Replace("\r\n", "\n"));

                // Add the size of the newly created layout.json itself
                totalSize += new FileInfo(layoutJsonPath).Length;

                // layout.json must already be written so that its length is part of the total.
                UpdateManifestSize(rootFolder, totalSize, jsonSerializerOptions);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when manifest.json is absent, and it never adds the key if it is missing.
        /// </summary>
        private static void UpdateManifestSize(string rootFolder, long totalSize, JsonSerializerOptions options)
        {
            string manifestPath = Path.Combine(rootFolder, "manifest.json");
            if (!File.Exists(manifestPath)) return;

            try
            {
                // Read the manifest
                string json = File.ReadAllText(manifestPath);
                
                // Deserialize into a Dictionary (preserves other manifest fields)
                var manifestData = JsonSerializer.Deserialize<Dictionary<string, object>>(json, options);

                if (manifestData != null && manifestData.ContainsKey("total_package_size"))
                {
                    // Update the value, padded to 20 digits.
                    manifestData["total_package_size"] = totalSize.ToString().PadLeft(20, '0');

                    // Write back
                    string updatedJson = JsonSerializer.Serialize(manifestData, options);
                    // Serializing with the shared options rewrites the whole file indented, so the
                    // manifest's formatting can change even though only one value does; the total
                    // counts the rewritten manifest, whose length the 20-digit padding keeps fixed.
                    totalSize += Encoding.UTF8.GetByteCount(updatedJson) - new FileInfo(manifestPath).Length;
                    // A long has at most 19 digits, so padding always yields 20 characters and
                    // this second serialization keeps the same length. Example: total 1000 with a
                    // 300-byte old manifest that reserializes to 320 bytes gives 1020.
                    manifestData["total_package_size"] = totalSize.ToString().PadLeft(20, '0');
                    updatedJson = JsonSerializer.Serialize(manifestData, options);
                    // WriteAllText writes UTF-8 without a BOM, so the file length matches the
                    // GetByteCount used above.
                    File.WriteAllText(manifestPath, updatedJson);
                }
            }
            catch
            {
                // If manifest update fails, we don't want to crash the whole packager.
            }
        }


         /// <summary>
         /// Serializes as {"content":[...]}, the shape written to layout.json.
         /// </summary>
         public class LayoutRoot
        {
            [JsonPropertyName("content")]
            public List<ContentEntry> content { get; set; } = new List<ContentEntry>();
        }

        public class ContentEntry
        {
            [JsonPropertyName("path")]
            public string path { get; set; }

            [JsonPropertyName("size")]
            public long size { get; set; }

            [JsonPropertyName("date")]
            public long date { get; set; }
        }

        /// <summary>
        /// The trailing separator makes the base Uri a directory; without it, MakeRelativeUri
        /// resolves against the parent folder and the result starts with the folder's own name.
        /// Example: base C:\pkg and file C:\pkg\a\b.txt give "a/b.txt".
        /// </summary>
        private static string GetRelativePath(string fullPath, string baseDirPath)
        {
            if (!baseDirPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirPath += Path.DirectorySeparatorChar;

            var baseUri = new Uri(baseDirPath, UriKind.Absolute);
            var fullUri = new Uri(fullPath, UriKind.Absolute);
            
            // Unescape removes %20 and other URI artifacts
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString())
                    .Replace('\\', '/'); // Force forward slashes for MSFS
        }
    }

    /// <summary>
    /// Holds version, url, changelog and a mandatory flag as plain settable properties.
    /// </summary>
    public class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string changelog { get; set; }
        public bool mandatory { get; set; }
    }
}
