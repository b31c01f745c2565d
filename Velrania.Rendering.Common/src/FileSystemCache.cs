/*
 * Stores each cache entry as one file under a directory built from the "path" parameter and
 * BaseDir, and uses the file's creation time to hold the entry's expiration. Add writes the bytes,
 * runs bin\optipng.exe on .png files when that executable exists, and then stamps the expiration
 * onto the file. Get and ContainsKey compare that creation time with the current time, while
 * GetDate reads the last write time instead. Purge, PurgeAll and GetSize look only at the
 * top-level files of the cache directory. Purge can also delete whole groups of files, earliest
 * expiration first, until the total fits MaxSize.
 */
using System;
using System.IO;
using System.Web;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// Cache that supports file system or network locations.
    /// </summary>
    public class FileSystemCache : Cache
    {
        /// <summary>
        /// Number of attempts Add makes to set the creation time, with a 1 ms sleep after each
        /// failure.
        /// </summary>
        private const int RetriesOnAddFail = 5;

        #region Execute command and wait until command has finished
        /// <summary>
        /// Created once by initOptiProcess when optipng is found, then reused by Optipng for every
        /// PNG written.
        /// </summary>
        private Process application = null;
        #endregion

        /// <summary>
        /// Cached by OptiPngArgs after the first read.
        /// </summary>
        private string _optiPngArgs = null;

        public FileSystemCache()
        {
        }

        private string CachePath
        {
            // Filled by CacheFactory from the "cache.file.path" setting. The default "." resolves
            // to BaseDir itself once CreatePath combines it.
            get { return Parameters["path"] ?? "."; }
        }

        /// <summary>
        /// Combines both the virtual path and the cache key, returning a direct File URI for the server it's published to.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string CreatePath(string key)
        {
            // Example: with BaseDir "C:\app\", path "cache" and key "ab12.png", the result is
            // "C:\app\cache\ab12.png". A rooted path such as "D:\cache" ignores BaseDir.
            string path;
            var cachePath = CachePath;
            if (Path.IsPathRooted(cachePath))
                path = cachePath;
            else
                path = Path.Combine(BaseDir, cachePath);
            // An empty key yields the cache directory itself, which Purge, PurgeAll and GetSize
            // rely on.
            return Path.GetFullPath(Path.Combine(path, key));
        }

        public override void Add(string key, byte[] data, DateTime expiration)
        {
            // File.Create truncates an existing file, so adding an existing key replaces its
            // content.
            string path = CreatePath(key);
            var dir = Path.GetDirectoryName(path);
            // The directory is created on demand, so the first Add works even when the cache
            // folder does not exist yet.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            using (var stream = File.Create(path))
            {
                using (var bw = new BinaryWriter(stream))
                {
                    bw.Write(data);
                    bw.Close();
                }
                stream.Close();
            }
            // Runs only after both streams are closed, so optipng can open the finished file. Add
            // blocks until the optimizer exits.
            if (OptipngExists && path.ToLower().EndsWith(".png"))
            {
                Optipng(path);
            }
            // The loop makes five attempts in total. If every attempt throws, the error is
            // swallowed, and Get and ContainsKey then judge the entry by whatever creation time
            // the file already has.
            var retry = RetriesOnAddFail;
            while (retry-- > 0)
            {
                try
                {
                    // expiration is defined at creation time not write time (which is used to check if out of date)
                    File.SetCreationTime(path, expiration);
                }
                catch
                {
                    Thread.Sleep(1);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Stays null until the first read of OptipngExists, so the executable is looked up once
        /// per instance.
        /// </summary>
        private bool? _optipngExists = null;

        private bool OptipngExists
        {
            get
            {
                if (_optipngExists == null)
                {
                    // The executable is looked for under BaseDir\bin, not under the cache path.
                    _optipngExists = File.Exists(Path.Combine(BaseDir, @"bin\optipng.exe"));
                    if (_optipngExists.Value)
                    {
                        initOptiProcess();
                    }
                }
                return _optipngExists.Value;
            }
        }

        private void initOptiProcess()
        {
            string FileName = Path.Combine(BaseDir, @"bin\optipng.exe");
            application = new Process();
            application.StartInfo.FileName = FileName;
            application.StartInfo.RedirectStandardInput = false;
            application.StartInfo.UseShellExecute = false;
            application.StartInfo.RedirectStandardOutput = false;
            application.StartInfo.CreateNoWindow = true;
            application.ErrorDataReceived += new DataReceivedEventHandler(application_ErrorDataReceived);
        }

        private string OptiPngArgs
        {
            get
            {
                // Reads the global "cache.optipng" setting, not a type parameter, and lowercases
                // it. The default is used when the setting is missing or empty.
                if (string.IsNullOrEmpty(_optiPngArgs))
                {
                    _optiPngArgs = (Settings["cache.optipng"] ?? "").ToLower();
                    if (string.IsNullOrEmpty(_optiPngArgs))
                    {
                        _optiPngArgs = "-preserve -silent -o1";
                    }
                }
                return _optiPngArgs;
            }
        }
        private bool Optipng(string pngPath)
        {
            try
            {
                // The path is quoted so spaces survive. Example: "-preserve -silent -o1
                // "C:\app\cache\ab12.png"".
                application.StartInfo.Arguments = OptiPngArgs + " \"" + pngPath + "\"";
                application.Start();
                // Any failure to start or run the process is swallowed, and the method returns
                // true either way.
                application.WaitForExit();
            }
            catch (Exception)
            {
            }
            return true;
        }

        void application_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
        }

        public override void Remove(string key)
        {
            // A missing file makes this a no-op, and delete errors are ignored.
            var path = CreatePath(key);
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch { }
            }
        }

        public override byte[] Get(String key, bool allowStale)
        {
            var path = CreatePath(key);
            if (File.Exists(path))
            {
                // Because the creation time holds the expiration, a time earlier than now means
                // expired. The method returns null in that case, but the file stays on disk until
                // Purge. ImageCacheHandler passes true to skip this check.
                if (!allowStale)
                {
                    var info = new FileInfo(path);
                    if (info.CreationTime < DateTime.Now)
                    {
                        return null;
                    }
                }

                using (FileStream stream = File.OpenRead(path))
                {
                    using (var br = new BinaryReader(stream))
                    {
                        // Reads the whole file. The length is capped at Int32.MaxValue bytes by
                        // the cast.
                        return br.ReadBytes((int)Math.Min(stream.Length, Int32.MaxValue));
                    }
                }
            }

            return null;
        }

        public override DateTime GetDate(string key)
        {
            var path = CreatePath(key);
            var date = DateTime.MinValue;
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // Uses the last write time because the creation time holds the expiration, not the
                // write date.
                date = info.LastWriteTime;
            }

            return date;
        }

        public override Boolean ContainsKey(string key)
        {
            var file = new FileInfo(CreatePath(key));

            // An expiration equal to the current time still counts as present.
            return file.Exists && file.CreationTime >= DateTime.Now;
        }

        public override void Purge()
        {
            var dir = new DirectoryInfo(CreatePath(""));
            if (!dir.Exists)
                return;
            long size = 0;
            // Multiplying by a long avoids int overflow. For example, MaxSize 10 gives 10485760
            // bytes. A value of 0 or less disables size protection, which leaves the dictionary
            // null.
            long maxBytes = MaxSize * 1024L * 1024;
            var protectNewCache = maxBytes > 0 ? 
                new Dictionary<DateTime, List<FileInfo>>() : null;
            
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                var time = file.CreationTime;
                // Deletes files that expired more than one minute ago. DateTime.MaxValue is exempt
                // because it marks a never-expiring entry and AddMinutes(1) would overflow it.
                if (time != DateTime.MaxValue && time.AddMinutes(1) < DateTime.Now)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
                // cache size protection
                // sorting and removing items required
                else if(protectNewCache != null)
                {
                        // Files are grouped by their expiration, so entries that share an
                        // expiration are removed together.
                        if (!protectNewCache.ContainsKey(time))
                            protectNewCache.Add(time, new List<FileInfo>());
                        protectNewCache[time].Add(file);
                        size += file.Length;
                }
            }
            if (protectNewCache != null && 
                size > maxBytes)
            {
                // Sorting ascending and then reversing gives descending order. Because the loop
                // walks the index down from the end, the earliest expiration is removed first. For
                // keys 10:00, 11:00 and 12:00, the reversed array is [12:00, 11:00, 10:00], and i
                // = 2 removes the 10:00 group first.
                int i = protectNewCache.Keys.Count;
                var keys = new DateTime[i];
                protectNewCache.Keys.CopyTo(keys, 0);
                Array.Sort(keys);
                Array.Reverse(keys);
                while (i-- > 0 &&
                    size > maxBytes)
                {
                    var current = keys[i];
                    foreach (var part in protectNewCache[current])
                    {
                        try
                        {
                            part.Delete();
                            // Size drops only on a successful delete. A whole group is deleted
                            // even when part of it would suffice, and failed deletes keep the loop
                            // moving to the next group.
                            size -= part.Length;
                        }
                        catch
                        {
                        }
                    }
                    protectNewCache.Remove(current);
                }
            }
        }

        public override void PurgeAll()
        {
            // Deletes every top-level file regardless of expiration and ignores per-file errors.
            var cachePath = CreatePath("");
            var dir = new DirectoryInfo(cachePath);
            if(dir.Exists)
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }

        public override long GetSize()
        {
            // The sum includes expired files that have not been purged yet. It is 0 when the
            // directory is missing.
            long size = 0;
            var cachePath = CreatePath("");
            var dir = new DirectoryInfo(cachePath);
            if (dir.Exists)
                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    size += file.Length;
                }
            return size;
        }
    }
}
