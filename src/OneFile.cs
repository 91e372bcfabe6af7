/*
 * Unpacks the application, which is embedded as a hash manifest and a zip payload, into a cache
 * folder named after the manifest's digest, and loads the bundled native runtime. Prepare
 * serialises work on one cache folder through a named mutex. It reuses an existing folder only
 * after Verify rechecks every file against the manifest. Otherwise it extracts into a uniquely
 * named staging folder, verifies it and then renames it into place. CameraCheck is a separate
 * device listing that only reads.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;

static class OneFile
{
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr AddDllDirectory(string path);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
    static Stream Resource(string name)
    {
        Stream value = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (value == null) throw new InvalidDataException("程序资源不完整，请重新下载。");
        return value;
    }
    static string Digest(Stream input)
    {
        using(SHA256 algorithm=SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Rejects empty names, backslashes, colons, rooted paths and any empty, "." or ".." segment.
    /// For example, runtime/python.exe maps to root\runtime\python.exe, while a/../b or a//b
    /// throws.
    /// </summary>
    static string SafePath(string root, string name)
    {
        if(name.Length==0 || name.Contains("\\") || name.Contains(":") || Path.IsPathRooted(name)) throw new InvalidDataException("资源路径无效。");
        foreach(string part in name.Split('/')) if(part=="" || part=="." || part=="..") throw new InvalidDataException(name);
        return Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
    }
    /// <summary>
    /// Throws on links, junctions and other reparse points; CheckTree calls it on each directory
    /// before descending, so the walk never follows one.
    /// </summary>
    static void Ordinary(string path)
    {
        if((File.GetAttributes(path) & FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("缓存中含有重解析点。");
    }
    static void CheckTree(string dir, string root, Dictionary<string,string> expected, ref int count)
    {
        Ordinary(dir);
        foreach(string child in Directory.GetDirectories(dir)) CheckTree(child, root, expected, ref count);
        foreach(string file in Directory.GetFiles(dir))
        {
            Ordinary(file);
            // Forward slashes match the manifest keys, and the dictionary compares names
            // case-insensitively.
            string relative = file.Substring(root.Length+1).Replace(Path.DirectorySeparatorChar, '/');
            string value;
            if(!expected.TryGetValue(relative, out value)) throw new InvalidDataException("多余文件："+relative);
            using(FileStream input=File.OpenRead(file)) if(Digest(input)!=value) throw new InvalidDataException("文件校验失败："+relative);
            count++;
        }
    }
    /// <summary>
    /// Every file found must be listed and match its digest, so an equal count also proves that no
    /// listed file is missing.
    /// </summary>
    static void Verify(string root, Dictionary<string,string> expected)
    {
        int found=0;
        CheckTree(root, root, expected, ref found);
        if(found!=expected.Count) throw new InvalidDataException("缓存文件缺失。");
    }
    public static string Prepare(string home, bool interactive)
    {
        string fingerprint;
        // The fingerprint is the first 16 hex digits of the manifest's own SHA-256, so a changed
        // manifest gets a new cache folder. The resource is opened again below because hashing
        // consumed this stream.
        using(Stream deskFiles=Resource("DeskFiles")) fingerprint=Digest(deskFiles).Substring(0,16);
        Dictionary<string,string> expected=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Each row is 64 hex digest characters, two separator characters, then the relative path
        // from offset 66; a duplicate path or a shorter row makes this throw.
        using(StreamReader manifest=new StreamReader(Resource("DeskFiles"))) {
            string row;
            while((row=manifest.ReadLine())!=null) expected.Add(row.Substring(66), row.Substring(0,64));
        }
        string cache=Path.Combine(home, "cache");
        Directory.CreateDirectory(cache);
        Ordinary(cache);
        string target=Path.Combine(cache, fingerprint);
        using(Mutex cacheLock=new Mutex(false, @"Local\LearningDeskCache-"+fingerprint)) {
            // Waits up to four minutes for another launcher that is preparing the same
            // fingerprint. An AbandonedMutexException still grants ownership, so it is ignored.
            try { if(!cacheLock.WaitOne(TimeSpan.FromMinutes(4))) throw new IOException("其他窗口仍在准备学习台，请稍后再试。"); }
            catch(AbandonedMutexException) {}
            try {
                if(Directory.Exists(target)) {
                    // An existing folder is not repaired here; a failed check names the folder for
                    // the user to remove.
                    try { Verify(target, expected); } catch(Exception error) { throw new IOException(error.Message+" 请退出学习台，移走此缓存目录再打开 EXE："+target+"（保留 data）。", error); }
                    return target;
                }
                if(interactive) Console.WriteLine("首次启动：正在本机展开并校验学习台，完成后会打开浏览器。");
                // A random suffix gives each attempt its own staging folder, so a partly extracted
                // tree never sits under the final name.
                string staging=Path.Combine(cache, fingerprint+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
                Directory.CreateDirectory(staging);
                try {
                    using(Stream payload=Resource("DeskPayload")) using(ZipArchive archive=new ZipArchive(payload, ZipArchiveMode.Read)) foreach(ZipArchiveEntry item in archive.Entries) {
                        // Each entry is checked against the manifest before its path is built, and
                        // CreateNew throws if two entries map to one file.
                        if(!expected.ContainsKey(item.FullName)) throw new InvalidDataException(item.FullName);
                        string destination=SafePath(staging, item.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        using(FileStream output=new FileStream(destination, FileMode.CreateNew)) using(Stream input=item.Open()) input.CopyTo(output);
                    }
                    Verify(staging, expected);
                    // The rename happens only after staging passes verification. After a
                    // successful move, the finally block finds nothing to delete; on any earlier
                    // failure it removes the partial tree.
                    Directory.Move(staging, target);
                } finally {
                    if(Directory.Exists(staging)) Directory.Delete(staging, true);
                }
                return target;
            } finally { cacheLock.ReleaseMutex(); }
        }
    }
    public static void LoadRuntime(string runtime)
    {
        // Failure of either setup call is thrown as a Win32Exception built from the last Win32
        // error.
        if(!SetDefaultDllDirectories(0x00000C00) || AddDllDirectory(runtime)==IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // The C++ runtime libraries load before python312.dll, and a failure names the file that
        // did not load.
        foreach(string name in new String[]{"vcruntime140.dll","vcruntime140_1.dll","msvcp140.dll","msvcp140_1.dll","python312.dll"}) {
            if(LoadLibraryEx(Path.Combine(runtime,name), IntPtr.Zero, 0x00000D00)==IntPtr.Zero) throw new IOException("包内组件未能加载："+name, new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
        }
    }
    public static int CameraCheck()
    {
        Console.WriteLine("摄像头检查（仅本机，不采图）");
        // Only checks for the driver file and lists present devices, without opening a camera. It
        // returns 0 even when no device is listed and 1 only when the WMI query fails.
        bool driver=File.Exists(Path.Combine(Environment.SystemDirectory, "drivers\\usbvideo.sys"));
        Console.WriteLine("Windows UVC 驱动文件："+(driver?"存在":"未找到"));
        try {
            using(ManagementObjectSearcher found=new ManagementObjectSearcher("SELECT Name,Service,Status FROM Win32_PnPEntity WHERE Present=True AND (PNPClass='Camera' OR PNPClass='Image' OR Service='usbvideo')"))
            using(ManagementObjectCollection items=found.Get()) {
                foreach(ManagementObject item in items) using(item) Console.WriteLine("{0} | {1} | {2}", item["Name"], item["Service"], item["Status"]);
                if(items.Count==0) Console.WriteLine("未枚举到成像设备。检查 USB 数据线、端口和设备管理器。");
            }
            Console.WriteLine("回到学习台点击「连接摄像头」，允许浏览器访问；设备存在不等于已出画。");
            return 0;
        } catch(ManagementException error) { Console.Error.WriteLine("读取设备列表失败："+error.Message); return 1; }
    }
}
