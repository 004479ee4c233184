/*
 * Builds a throwaway copy of the program's output directory for one test, rewrites lines of its
 * BackConfig.ini, runs an executable from that copy under mono (optionally through ip netns exec),
 * and gathers its console output and log files. The temporary directory path ties the members
 * together: Start runs from it, Ini, Read and Log read from it, Pids matches processes whose
 * command line contains it, and Dispose kills every process mentioning it before deleting it.
 * Typical use is construct, Start, inspect with WaitFor polling Log or Output, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Basic.DoubleSwitch.Tests
{
    /// <summary>
    /// 测试节点：程序输出目录的临时副本，改写其中的 BackConfig.ini，以子进程运行
    /// Basic.DoubleSwitch.exe 或 Basic.DoubleSwitch.Dog.exe（可在网络命名空间中）。
    /// </summary>
    public sealed class Node : IDisposable
    {
        /// <summary>
        /// First throws if the assembly carries no "ProgramDir" metadata, which fails the type
        /// initializer and so every use of Node.
        /// </summary>
        public static readonly string ProgramDir = typeof(Node).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramDir").Value;

        public readonly string Dir;
        /// <summary>
        /// Null until Start is called; Dispose checks for that before killing.
        /// </summary>
        public Process Process;
        /// <summary>
        /// The output and error handlers append to this from thread-pool threads, so they and
        /// Output all lock on it.
        /// </summary>
        private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

        /// <summary>
        /// 程序的标准输出与错误输出
        /// </summary>
        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <param name="settings">"键=值"，替换 BackConfig.ini 中同名键的行</param>
        public Node(params string[] settings)
        {
            // Eight GUID hex digits keep the path short and distinct per node; Pids and Dispose
            // find processes by this path in their command lines.
            Dir = Path.Combine(Path.GetTempPath(), "dsnode-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            // Only top-level files are copied; subdirectories of ProgramDir are not.
            foreach (string f in Directory.GetFiles(ProgramDir))
            {
                File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            }
            string ini = File.ReadAllText(Ini);
            foreach (string s in settings)
            {
                // The key is the text before the first '=', e.g. "Port1=18951" gives "Port1"; a
                // setting without '=' makes IndexOf return -1 and Substring throw.
                string key = s.Substring(0, s.IndexOf('='));
                // Multiline anchors ^ and $ at each line, so a line starting exactly with "key="
                // is replaced whole; lines like "Port1 = x" stay, and a key with no matching line
                // is not added. Doubling '$' makes the replacement text literal rather than a
                // group reference.
                ini = Regex.Replace(ini, "^" + key + "=.*$", s.Replace("$", "$$"), RegexOptions.Multiline);
            }
            File.WriteAllText(Ini, ini);
        }

        public string Ini { get { return Path.Combine(Dir, "BackConfig.ini"); } }

        /// <summary>
        /// 启动程序；netns 不为空时在该网络命名空间中运行
        /// </summary>
        public Node Start(string exe = "Basic.DoubleSwitch.exe", string netns = null)
        {
            ProcessStartInfo info = netns == null
                ? new ProcessStartInfo("mono", Path.Combine(Dir, exe))
                : new ProcessStartInfo("ip", "netns exec " + netns + " mono " + Path.Combine(Dir, exe));
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // MONO_IOMAP=all lets mono map the backslash-joined and mixed-case paths the program
            // uses onto the Linux file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Defaults to the same display X11.Close uses, so the test can close the window this
            // program opens.
            if (string.IsNullOrEmpty(info.EnvironmentVariables["DISPLAY"]))
            {
                info.EnvironmentVariables["DISPLAY"] = ":99";
            }
            Process = Process.Start(info);
            // Reading only begins with the Begin*ReadLine calls below, so attaching the handlers
            // after Process.Start loses no lines; the null Data raised at end of stream adds an
            // empty line.
            Process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.ErrorDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            return this;
        }

        /// <summary>
        /// 读出程序写入的某类日志（Info、Debug、Error）
        /// </summary>
        public string Log(string level = "Info")
        {
            // Returns "" while the program has not yet created its Log directory, so WaitFor
            // conditions can poll from the moment of Start.
            string root = Path.Combine(Dir, "Log");
            if (!Directory.Exists(root))
            {
                return "";
            }
            // Every file named exactly level + ".log" anywhere under Log is concatenated; a file
            // still locked by the program reads as "" instead of failing the test.
            return string.Concat(Directory.GetFiles(root, level + ".log", SearchOption.AllDirectories)
                .Select(f => { try { return File.ReadAllText(f); } catch (IOException) { return ""; } }));
        }

        public string Read(string key)
        {
            // Uses the program's own INI reader on this node's file, section Backupdb.
            return MFuncClass.SysClass.IniReadValue("Backupdb", key, Ini);
        }

        /// <summary>
        /// 在 seconds 秒内等待条件成立
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 250 ms against a wall-clock deadline; the final call after the loop
            // means a condition that turns true during the last sleep still counts, and seconds =
            // 0 gives exactly one check.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return condition();
        }

        /// <summary>
        /// 本节点目录下运行的进程（程序本身及其启动的程序）
        /// </summary>
        public List<int> Pids(string name)
        {
            List<int> pids = new List<int>();
            // Only numeric /proc entries are processes; cmdline separates arguments with NUL,
            // turned into spaces so Dir and name can be matched as substrings.
            foreach (string p in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(p), out pid))
                {
                    continue;
                }
                try
                {
                    string cmd = File.ReadAllText(Path.Combine(p, "cmdline")).Replace('\0', ' ');
                    if (cmd.Contains(Dir) && cmd.Contains(name))
                    {
                        pids.Add(pid);
                    }
                }
                catch (IOException)
                {
                }
            }
            return pids;
        }

        /// <summary>
        /// 用 gcc 编译一个一直运行的本机程序 dir/name（供 PFilePath 列出），返回程序中写法的路径
        /// </summary>
        public static string NativeProgram(string dir, string name)
        {
            string c = Path.Combine(dir, "prog.c");
            // The C program blocks in pause() forever, so it keeps running until killed.
            File.WriteAllText(c, "#include <unistd.h>\nint main(void) { for (;;) pause(); }\n");
            Run("gcc", "-o " + Path.Combine(dir, name) + " " + c);
            // The returned path joins with a backslash, unlike the file actually built at
            // Path.Combine(dir, name).
            return dir + "\\" + name;
        }

        /// <summary>
        /// Waits for exit but ignores the exit code, so a failing gcc or pkill does not throw here.
        /// </summary>
        public static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        public void Dispose()
        {
            try
            {
                // If the process exits between HasExited and Kill, Kill throws
                // InvalidOperationException, which is ignored.
                if (Process != null && !Process.HasExited)
                {
                    Process.Kill();
                    Process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            // pkill -f matches full command lines containing Dir, catching processes the program
            // launched from its copy that Process.Kill does not reach.
            Run("pkill", "-9 -f " + Dir);
            // Gives killed processes a moment to release files before the directory is deleted; a
            // delete that still fails leaves the directory behind.
            Thread.Sleep(200);
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
