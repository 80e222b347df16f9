/*
 * Finds the sample dataset by walking up from the test binaries' folder to the first ancestor
 * holding example/dataset. It loads that dataset once, on first use, and shares it with all tests.
 * Copy duplicates every file into a new temp folder so tests can Edit them. Edit fails the test
 * when the text to replace is absent. Dispose deletes the folder and the loader's cache file for
 * that copy.
 */
using Viewer.Core;

namespace Viewer.Core.Tests;

/// <summary>The example's sample dataset, loaded once for all tests; tests that change files work on a Copy.</summary>
static class Sample
{
    public static readonly string Root = Find(AppContext.BaseDirectory);
    static readonly Lazy<IndexData> Loaded = new(() => DatasetLoader.Load(Root));
    public static IndexData Data => Loaded.Value;
    /// <summary>
    /// Only DPs and RPs count, and Single throws unless exactly one has the name.
    /// </summary>
    public static Item Named(this IndexData data, string name) => data.Items.Single(x => x.Name == name && x.Kind is "DP" or "RP");

    static string Find(string dir) => Directory.Exists(Path.Combine(dir, "example", "dataset")) ? Path.Combine(dir, "example", "dataset") : Find(Path.GetDirectoryName(dir)!);

    /// <summary>A copy of the sample in a temp folder; disposing removes it and its cache file.</summary>
    public sealed class Copy : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Derived the same way the loader names its cache file: a hash of the copy's root under
        /// UserRoot.
        /// </summary>
        public string Cache => Path.Combine(DatasetLoader.UserRoot, DatasetLoader.Hash(Root) + ".cache");

        public Copy()
        {
            foreach (var file in Directory.GetFiles(Sample.Root, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Root, Path.GetRelativePath(Sample.Root, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Relative paths are kept, so Edit and Load see the same layout as the original.
                File.Copy(file, target);
            }
        }

        public void Edit(string relative, string from, string to)
        {
            var file = Path.Combine(Root, relative);
            var text = File.ReadAllText(file);
            Assert.Contains(from, text);
            File.WriteAllText(file, text.Replace(from, to));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
            File.Delete(Cache);
        }
    }
}
