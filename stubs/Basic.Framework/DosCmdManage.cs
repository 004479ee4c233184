// 代替厂商框架 Basic.Framework 的命令行类（stub）：只含本程序调用的成员。
// 命令交给 Windows 的 cmd.exe 执行；没有 cmd.exe 的系统上 Process.Start 抛出异常，由调用方记录。
using System.Diagnostics;

namespace Basic.Framework.Utils.DosCmd
{
    /// <summary>
    /// DOS命令执行
    /// </summary>
    public static class DosCmdManage
    {
        /// <summary>
        /// 执行DOS命令
        /// </summary>
        /// <param name="command">命令</param>
        /// <param name="milliseconds">等待命令结束的毫秒数，0为一直等待</param>
        public static void Execute(string command, int milliseconds)
        {
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c " + command);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit(milliseconds > 0 ? milliseconds : -1);
            }
        }
    }
}
