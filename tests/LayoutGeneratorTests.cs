/*
 * Tests the layout generator on throwaway package folders in the temp directory. Each test builds
 * files with Write, runs Generate on the folder's layout.json path, then parses the written JSON
 * to check the listed entries and the manifest. The tests cover which files are listed and the
 * total_package_size rewrite, a manifest without that field or no manifest at all, and a folder
 * that does not exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class LayoutGeneratorTests
{
    static string NewPackage()
    {
        // A new Guid per call keeps tests from seeing each other's files; the folders are not
        // deleted afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "layout-test-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    static void Write(string folder, string relativePath, string text)
    {
        string path = Path.Combine(folder, relativePath);
        // Parent folders are created first so nested paths such as sub/deep/c.txt can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    static bool Generate(string folder) =>
        MSFSLayoutGenerator.LayoutGeneratorService.GenerateMSFSLayout(Path.Combine(folder, "layout.json"));

    [Fact]
    public void ListsPackageFilesAndUpdatesManifestTotal()
    {
        string folder = NewPackage();
        // Expected entries use forward slashes and include a space and a nested manifest.json,
        // which is listed even though the top-level one is not.
        string[] listed = { "a.txt", "Sub Folder/b file.bin", "sub/deep/c.txt", "sub/manifest.json" };
        foreach (string file in listed) Write(folder, file, "data of " + file);
        // Files under _CVT_ and the top-level layout.json and manifest.json must not appear in
        // content.
        Write(folder, "_CVT_/cache.bin", "converted");
        Write(folder, "layout.json", "{\"content\":[]}");
        Write(folder, "manifest.json", "{\"title\":\"Test\",\"total_package_size\":\"1\",\"dependencies\":[]}");

        Assert.True(Generate(folder));

        using var layout = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "layout.json")));
        var content = layout.RootElement.GetProperty("content").EnumerateArray().ToList();
        Assert.Equal(listed.OrderBy(p => p), content.Select(e => e.GetProperty("path").GetString()).OrderBy(p => p));
        foreach (var entry in content)
        {
            var info = new FileInfo(Path.Combine(folder, entry.GetProperty("path").GetString()));
            Assert.Equal(info.Length, entry.GetProperty("size").GetInt64());
            // date is the last write time as a Windows file time, in 100 ns ticks since 1601 UTC.
            Assert.Equal(info.LastWriteTimeUtc.ToFileTimeUtc(), entry.GetProperty("date").GetInt64());
        }

        // The sizes are read after generation, so the total includes the final sizes of the
        // rewritten manifest and layout.
        long expected = listed.Sum(p => new FileInfo(Path.Combine(folder, p)).Length)
            + new FileInfo(Path.Combine(folder, "manifest.json")).Length
            + new FileInfo(Path.Combine(folder, "layout.json")).Length;
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
        // D20 pads to 20 digits, so 1234 becomes 00000000000000001234.
        Assert.Equal(expected.ToString("D20"), manifest.RootElement.GetProperty("total_package_size").GetString());
        Assert.Equal("Test", manifest.RootElement.GetProperty("title").GetString());
        Assert.Equal(0, manifest.RootElement.GetProperty("dependencies").GetArrayLength());
    }

    [Fact]
    public void ManifestWithoutTotalOrNoManifestStillWritesLayout()
    {
        string withoutTotal = NewPackage();
        Write(withoutTotal, "a.txt", "a");
        string manifestText = "{ \"title\": \"Kept\" }";
        Write(withoutTotal, "manifest.json", manifestText);
        Assert.True(Generate(withoutTotal));
        // Without a total_package_size field, the manifest text must stay exactly the same.
        Assert.Equal(manifestText, File.ReadAllText(Path.Combine(withoutTotal, "manifest.json")));

        string noManifest = NewPackage();
        Write(noManifest, "a.txt", "a");
        Assert.True(Generate(noManifest));
        Assert.Contains("\"a.txt\"", File.ReadAllText(Path.Combine(noManifest, "layout.json")));
    }

    [Fact]
    public void MissingFolderReturnsFalse()
    {
        string folder = Path.Combine(Path.GetTempPath(), "layout-test-missing-" + Guid.NewGuid());

        Assert.False(Generate(folder));
        // The generator must not create the missing package folder.
        Assert.False(Directory.Exists(folder));
    }
}
