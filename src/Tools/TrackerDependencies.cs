/*
 * Makes sure the tracker's data files exist in the app's persistent data folder, extracting them
 * from a package in streaming assets when they don't. The streaming-assets side holds a
 * gzip-compressed JSON manifest and a package file. Extraction writes the manifest back as plain
 * JSON next to a folder of unpacked files, and validation later reads that plain copy. Unpacking
 * works from a file path, or from a byte buffer that a coroutine fetches when streaming assets can
 * only be reached by URL. The unpacking methods end by running the same validation and returning
 * its result.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using TortaRix.Selfie.Compression;
using System.Collections.Generic;

namespace TortaRix.Selfie.Tools
{
    public class TrackerDependencies
    {
        /// <summary>
        /// files, fileHashes and fileSizes are parallel arrays in package order. fileSizes gives
        /// how many bytes each file takes in the package stream, and compressed tells whether the
        /// whole stream is gzip-wrapped.
        /// </summary>
        [Serializable]
        public class DependencyPackageManifest
        {
            public string hash;
            public bool compressed;
            public string[] files;
            public string[] fileHashes;
            public int[] fileSizes;
        }

        /// <summary>
        /// Used both as the extracted folder name and as the package file name in streaming assets;
        /// the manifest name adds a .manifest suffix.
        /// </summary>
        private const string kDependencyPackageName = "9d83a28dbcc1d902359ab4c0fb03d724";
        private const string kDependencyPackageManifestName = kDependencyPackageName + ".manifest";
        private const string kDependencyBasePath = "TortaRixSelfie";
        private const string kDefaultConfigFile = "facetracker.cfg";

        private const string kSelfieVersion = "4";

        /// <summary>
        /// The gzip-reading overloads read the manifest from streaming assets; the plain ones read
        /// the copy written during extraction. All of them return null for null input.
        /// </summary>
        public static DependencyPackageManifest ReadCompressedDependencyManifest(byte[] buffer)
        {
            if (buffer != null)
            {
                using (var ms = new MemoryStream(buffer))
                {
                    using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        using (var sr = new StreamReader(gz))
                        {
                            var decompressedJson = sr.ReadToEnd();
                            if (decompressedJson != null)
                            {
                                return JsonUtility.FromJson<DependencyPackageManifest>(decompressedJson);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null path or a file that doesn't exist.
        /// </summary>
        public static DependencyPackageManifest ReadCompressedDependencyManifest(string path)
        {
            if (path != null)
            {
                if (File.Exists(path))
                {
                    using (var fs = File.OpenRead(path))
                    {
                        using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                        {
                            using (var sr = new StreamReader(gz))
                            {
                                var decompressedJson = sr.ReadToEnd();
                                if (decompressedJson != null)
                                {
                                    return JsonUtility.FromJson<DependencyPackageManifest>(decompressedJson);
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        public static DependencyPackageManifest ReadDependencyManifest(byte[] buffer)
        {
            if (buffer != null)
            {
                using (var ms = new MemoryStream(buffer))
                {
                    using (var sr = new StreamReader(ms))
                    {
                        var json = sr.ReadToEnd();
                        if (json != null)
                        {
                            return JsonUtility.FromJson<DependencyPackageManifest>(json);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the plain JSON copy that extraction saves in persistent data.
        /// </summary>
        public static DependencyPackageManifest ReadDependencyManifest(string path)
        {
            if (path != null)
            {
                if (File.Exists(path))
                {
                    var manifestJson = File.ReadAllText(path);
                    return JsonUtility.FromJson<DependencyPackageManifest>(manifestJson);
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the extracted folder and plain manifest both exist, the manifest lists at
        /// least one file, its three arrays have equal length, and every listed file is present in
        /// the folder. For example, files [a, b] with b missing returns false, and Initialize then
        /// extracts again.
        /// </summary>
        public static bool ValidateDependencies()
        {
            var dependencyBasePath = GetDependencyBasePath();
            var packagePath = Path.Combine(dependencyBasePath, kDependencyPackageName);
            var manifestPath = Path.Combine(dependencyBasePath, kDependencyPackageManifestName);

            if (Directory.Exists(packagePath) &&
                File.Exists(manifestPath))
            {
                var manifest = ReadDependencyManifest(manifestPath);
                if (manifest != null && manifest.files.Length > 0 &&
                    manifest.fileSizes.Length == manifest.fileHashes.Length &&
                    manifest.files.Length == manifest.fileSizes.Length)
                {
                    foreach (var f in manifest.files)
                    {
                        var filePath = Path.Combine(packagePath, f);
                        if (!File.Exists(filePath))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static guard: while one fetch runs, a second call ends at once without calling its
        /// completion handler.
        /// </summary>
        private static bool s_AlreadyGettingDepedencies = false;
        public static IEnumerator GetDependenciesFromStreamingAssets(System.Action<bool> completionHandler)
        {
            if (!s_AlreadyGettingDepedencies)
            {
                s_AlreadyGettingDepedencies = true;
                var packageBasePath = GetStreamingAssetsDependencyBasePath();
                var packagePath = Path.Combine(packageBasePath, kDependencyPackageName);
                var packageManifestPath = Path.Combine(packageBasePath, kDependencyPackageManifestName);

                bool success = false;

                DependencyPackageManifest manifest = null;
                // Both downloads use WWW because the streaming-assets path may be a URL. A
                // download error is logged and leaves success false, and without a manifest the
                // package isn't fetched.
                using (var www = new WWW(packageManifestPath))
                {
                    yield return www;
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.Log(www.error);
                    }
                    else
                    {
                        if (www.bytes != null && www.bytes.Length > 0)
                        {
                            manifest = ReadCompressedDependencyManifest(www.bytes);
                        }
                    }
                }

                if (manifest != null)
                {
                    using (var www = new WWW(packagePath))
                    {
                        yield return www;
                        if (!string.IsNullOrEmpty(www.error))
                        {
                            Debug.Log(www.error);
                        }
                        else
                        {
                            if (www.bytes != null && www.bytes.Length > 0 && GetDependenciesFromByteBuffer(manifest, www.bytes))
                            {
                                success = true;
                            }
                        }
                    }
                }

                // The handler is called on success and on failure, and the guard is cleared only
                // after the handler returns.
                if (completionHandler != null)
                {
                    completionHandler(success);
                }
                s_AlreadyGettingDepedencies = false;
            }
        }

        /// <summary>
        /// Synchronous version for streaming assets that file APIs can read; here the package path
        /// names a single file, not a folder.
        /// </summary>
        public static bool GetDependenciesFromStreamingAssets()
        {
            var packageBasePath = GetStreamingAssetsDependencyBasePath();
            var packagePath = Path.Combine(packageBasePath, kDependencyPackageName);
            var packageManifestPath = Path.Combine(packageBasePath, kDependencyPackageManifestName);

            if (packageManifestPath != null)
            {
                if (File.Exists(packageManifestPath))
                {
                    var manifest = ReadCompressedDependencyManifest(packageManifestPath);
                    if (manifest != null)
                    {
                        return GetDependenciesFromPath(manifest, packagePath);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the manifest as plain JSON into the persistent folder, unpacks the buffer, then
        /// returns ValidateDependencies so the caller learns whether the install is usable.
        /// </summary>
        public static bool GetDependenciesFromByteBuffer(DependencyPackageManifest manifest, byte[] buffer)
        {
            if (manifest != null && buffer != null && buffer.Length > 0)
            {
                var dependencyBasePath = GetDependencyBasePath();
                var manifestPath = Path.Combine(dependencyBasePath, kDependencyPackageManifestName);
                if (!Directory.Exists(dependencyBasePath))
                {
                    Directory.CreateDirectory(dependencyBasePath);
                }
                if (File.Exists(manifestPath))
                {
                    File.Delete(manifestPath);
                }
                // The manifest is replaced before the files are unpacked.
                File.WriteAllText(manifestPath, JsonUtility.ToJson(manifest));

                using (var fs = new MemoryStream(buffer))
                {
                    UncompressPackage(manifest, fs);
                }

                return ValidateDependencies();
            }
            return false;

        }

        /// <summary>
        /// Overload that takes a path to a compressed manifest; returns false if the path is null
        /// or the file doesn't exist.
        /// </summary>
        public static bool GetDependenciesFromPath(string manifestPath, string packagePath)
        {
            if (manifestPath != null)
            {
                if (File.Exists(manifestPath))
                {
                    var manifest = ReadCompressedDependencyManifest(manifestPath);
                    if (manifest != null)
                    {
                        return GetDependenciesFromPath(manifest, packagePath);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires the package to be an existing file. It writes the plain manifest, streams the
        /// package from disk, then validates.
        /// </summary>
        public static bool GetDependenciesFromPath(DependencyPackageManifest manifest, string packagePath)
        {
            if (manifest != null && packagePath != null)
            {
                if (File.Exists(packagePath))
                {
                    var dependencyBasePath = GetDependencyBasePath();
                    var manifestPath = Path.Combine(dependencyBasePath, kDependencyPackageManifestName);
                    if (!Directory.Exists(dependencyBasePath))
                    {
                        Directory.CreateDirectory(dependencyBasePath);
                    }
                    if (File.Exists(manifestPath))
                    {
                        File.Delete(manifestPath);
                    }
                    File.WriteAllText(manifestPath, JsonUtility.ToJson(manifest));

                    using (var fs = File.OpenRead(packagePath))
                    {
                        UncompressPackage(manifest, fs);
                    }

                    return ValidateDependencies();
                }
            }
            return false;
        }

        /// <summary>
        /// Empties the extraction folder first so files from an earlier package don't remain. It
        /// then reads the package as one stream, through gzip when the manifest says so, and cuts
        /// it into files by the manifest sizes in order.
        /// </summary>
        private static void UncompressPackage(DependencyPackageManifest manifest, Stream inputStream)
        {
            if (manifest != null && inputStream != null)
            {
                var dependencyDataPath = GetDependencyDataPath();
                if (Directory.Exists(dependencyDataPath))
                {
                    Directory.Delete(dependencyDataPath, true);
                }
                Directory.CreateDirectory(dependencyDataPath);

                GZipStream gz = null;
                var tempBuffer = new byte[8 * 1024];
                try
                {
                    Stream inStream = inputStream;
                    if (manifest.compressed)
                    {
                        gz = new GZipStream(inputStream, CompressionMode.Decompress);
                        inStream = gz;
                    }

                    // Relies on files and fileSizes sharing the same order; folders named inside a
                    // file name are created under the data folder.
                    for (int i = 0; i < manifest.files.Length; i++)
                    {
                        var destPath = Path.Combine(dependencyDataPath, manifest.files[i]);
                        var dirPath = Path.GetDirectoryName(destPath);
                        if (!Directory.Exists(dirPath))
                        {
                            Directory.CreateDirectory(dirPath);
                        }

                        var fileSize = manifest.fileSizes[i];
                        using (var f = File.Create(destPath))
                        {
                            int totalRead = 0;
                            int bytesLeft = fileSize;
                            // Copies exactly fileSize bytes in chunks of at most 8 KB so the next
                            // file starts at the right offset. For example, sizes 10000 then 500:
                            // the first file reads 8192 and 1808 bytes, the second reads 500. If
                            // the stream ends early the loop stops and the file stays short.
                            while (totalRead < fileSize || bytesLeft > 0)
                            {
                                int bytesRead = inStream.Read(tempBuffer, 0, bytesLeft < tempBuffer.Length ? bytesLeft : tempBuffer.Length);
                                if (bytesRead <= 0)
                                {
                                    break;
                                }
                                totalRead += bytesRead;
                                bytesLeft = fileSize - totalRead;

                                f.Write(tempBuffer, 0, bytesRead);
                            }
                        }
                    }
                }
                finally
                {
                    // The gzip wrapper is disposed here even when an exception is thrown; the
                    // input stream belongs to the caller's using block.
                    if (gz != null)
                    {
                        gz.Dispose();
                        gz = null;
                    }
                }
            }
        }

        /// <summary>
        /// Everything extracted lives under the persistent data path, which survives between runs.
        /// </summary>
        private static string GetDependencyBasePath()
        {
            return Path.Combine(Application.persistentDataPath, kDependencyBasePath);
        }

        private static string GetStreamingAssetsDependencyBasePath()
        {
            return Path.Combine(Application.streamingAssetsPath, kDependencyBasePath);
        }

        /// <summary>
        /// Folder that holds the extracted files, and so also the default config file.
        /// </summary>
        private static string GetDependencyDataPath()
        {
            return Path.Combine(GetDependencyBasePath(), kDependencyPackageName);
        }

        public static string GetDefaultConfigFile()
        {
            return Path.Combine(GetDependencyDataPath(), kDefaultConfigFile);
        }

        public static string GetVersion()
        {
            return kSelfieVersion;
        }
    }
}
