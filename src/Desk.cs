/*
 * Reads the launch switches, chooses the profile home directory and passes it and the session file
 * path to the embedded Python program through environment variables. A named mutex built from the
 * session path allows one launcher per profile and mode. While the mutex is held, OneFile.Prepare
 * unpacks or rechecks the cached application, OneFile.LoadRuntime loads its native libraries, and
 * Py_Main runs desk_entry.py in this process.
 */
using System;
using System.Runtime.InteropServices;

static class Desk
{
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
    static extern bool SetDllDirectory(string dir);

    [DllImport("python312.dll", CallingConvention=CallingConvention.Cdecl)]
    static extern int Py_Main(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPWStr)] string[] argv);

    /// <summary>
    /// Exit codes: 2 when the same profile and mode is already running, 1 on a bad --profile or any
    /// startup failure, otherwise whatever Py_Main returns.
    /// </summary>
    static int Main(string[] args)
    {
        bool demo = Array.IndexOf(args, "--demo") >= 0;
        bool noBrowser = Array.IndexOf(args, "--no-browser") >= 0;
        if (Array.IndexOf(args, "--camera-check") >= 0)
            return OneFile.CameraCheck();
        string home = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravetix", "LearningDesk");
        int profile = Array.IndexOf(args, "--profile");
        if (profile >= 0) {
            // The switch needs a following argument that is an absolute path, because the working
            // directory is changed later.
            if (profile + 1 >= args.Length || !System.IO.Path.IsPathRooted(args[profile + 1])) {
                Console.Error.WriteLine("--profile 需要绝对目录。");
                return 1;
            }
            home = System.IO.Path.GetFullPath(args[profile + 1]);
        }
        Environment.SetEnvironmentVariable("LEARNING_DESK_HOME", home);
        // Setting null removes the variable, so the executable path is exported only for the
        // default profile outside demo mode.
        Environment.SetEnvironmentVariable("LEARNING_DESK_RELEASE_EXE", profile < 0 && !demo ? System.Reflection.Assembly.GetExecutingAssembly().Location : null);
        string data = System.IO.Path.Combine(home, "data", "session.json");
        string identity;
        // Upper-casing before hashing gives paths that differ only in letter case the same lock
        // name; demo runs get a separate lock.
        using (System.Security.Cryptography.SHA256 algorithm = System.Security.Cryptography.SHA256.Create())
            identity = BitConverter.ToString(algorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data.ToUpperInvariant()))).Replace("-", "");
        bool created;
        using (System.Threading.Mutex instanceLock = new System.Threading.Mutex(true, @"Local\DravetixLearningDesk-" + identity + (demo ? "-demo" : ""), out created)) {
            if (!created) { Console.WriteLine("此课堂已在运行，请使用已打开的学习台。"); return 2; }
            try {
                string app = OneFile.Prepare(home, !noBrowser);
                string runtime = System.IO.Path.Combine(app, "runtime");
                System.IO.Directory.SetCurrentDirectory(app);
                // The runtime DLLs are loaded before the first Py_Main call so that the import
                // binds to the copy in the unpacked runtime folder.
                OneFile.LoadRuntime(runtime);
                Environment.SetEnvironmentVariable("LEARNING_DESK_DATA", data);
                // The list becomes Python's argv, with python.exe as argv[0].
                System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>{System.IO.Path.Combine(runtime, "python.exe"), "-B", "-u", "-X", "utf8", System.IO.Path.Combine(app, "desk_entry.py")};
                if (demo) values.Add("--demo");
                if (noBrowser) values.Add("--no-browser");
                return Py_Main(values.Count, values.ToArray());
            }
            catch (Exception error) {
                Console.Error.WriteLine(error.Message);
                // With --no-browser or redirected input there is no pause; otherwise it waits for
                // Enter so the message stays visible.
                if (!noBrowser && !Console.IsInputRedirected) { Console.Error.WriteLine("按回车关闭。"); Console.ReadLine(); }
                return 1;
            }
            finally { instanceLock.ReleaseMutex(); }
        }
    }
}
