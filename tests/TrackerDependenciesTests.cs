/*
 * Checks that a tracker dependency package, raw or gzip-compressed, is unpacked into the
 * persistent data path and then validated. The test writes a package of file contents placed back
 * to back and a gzip JSON manifest listing each file's name, hash and size, installs from those
 * paths, and compares the installed bytes. Deleting one installed file must then make validation
 * fail.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using TortaRix.Selfie.Tools;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class TrackerDependenciesTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InstallsPackageFilesIntoPersistentDataPath(bool compressed)
        {
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            var source = Directory.CreateTempSubdirectory().FullName;
            // The model's bytes follow a repeating i*7 pattern, so any misplaced or truncated
            // slice shows up in the byte comparison.
            byte[] config = Encoding.ASCII.GetBytes("camera_focus 3\n"), model = new byte[20000];
            for (int i = 0; i < model.Length; i++)
                model[i] = (byte)(i * 7);
            var manifest = new TrackerDependencies.DependencyPackageManifest
            {
                hash = "h", compressed = compressed, files = new[] { "facetracker.cfg", "models/model.bin" },
                fileHashes = new[] { "a", "b" }, fileSizes = new[] { config.Length, model.Length },
            };
            var package = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed; for the
            // raw case, ToArray still works on a disposed MemoryStream.
            using (var output = compressed ? (Stream)new GZipStream(package, CompressionMode.Compress, true) : package)
            {
                output.Write(config);
                output.Write(model);
            }
            File.WriteAllBytes(Path.Combine(source, "package"), package.ToArray());
            using (var gz = new GZipStream(File.Create(Path.Combine(source, "manifest")), CompressionMode.Compress))
                gz.Write(Encoding.UTF8.GetBytes(JsonUtility.ToJson(manifest)));

            Assert.True(TrackerDependencies.GetDependenciesFromPath(Path.Combine(source, "manifest"), Path.Combine(source, "package")));

            Assert.True(TrackerDependencies.ValidateDependencies());
            var data = Path.GetDirectoryName(TrackerDependencies.GetDefaultConfigFile());
            // The default config file holds exactly the first listed file's bytes.
            Assert.Equal(config, File.ReadAllBytes(TrackerDependencies.GetDefaultConfigFile()));
            Assert.Equal(model, File.ReadAllBytes(Path.Combine(data, "models", "model.bin")));
            File.Delete(Path.Combine(data, "models", "model.bin"));
            Assert.False(TrackerDependencies.ValidateDependencies());
        }
    }
}
