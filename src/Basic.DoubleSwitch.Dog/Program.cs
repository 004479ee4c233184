/*
 * Keeps the Basic.DoubleSwitch program running by watching it from this separate process. Main
 * either runs the restart check at once, when no Basic.DoubleSwitch process exists, or hooks the
 * Exited event of the first one found. run_MAS_BackupCenter hooks the same handler onto each
 * process it starts, so every restart sets up the next watch. The isbackup key in BackConfig.ini
 * chooses between restarting after a wait and killing both programs. Main then blocks forever so
 * that the exit events can still fire.
 */
using System;
using System.Windows.Forms;
using Basic.Framework.Utils.Log;
using System.Threading;

using MFuncClass;

using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;

namespace Basic.DoubleSwitch.Dog
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
         
            System.Console.WriteLine("Basic.DoubleSwitch.Dog正在运行");

            Process[] sProcess = Process.GetProcessesByName("Basic.DoubleSwitch");
            if (sProcess.Length == 0)
            {
                run_MAS_BackupCenter();
            }
            else
            {
                Process p = sProcess[0];
                // Without EnableRaisingEvents set to true, Exited is never raised for a process
                // obtained this way.
                p.EnableRaisingEvents = true;
                p.Exited += new EventHandler(process_Exited);
            }


            // A timeout of -1 means infinite: the main thread never returns, which keeps the
            // process alive, and the Exited handlers run on other threads.
            Thread.Sleep( -1);
        }
        private static void run_MAS_BackupCenter()
        {
            try
            {
                // IniReadValue yields an empty string when the key or the file is missing, so any
                // value but "1" takes the kill branch.
                if (SysClass.IniReadValue("Backupdb", "isbackup", Application.StartupPath + "\\BackConfig.ini") == "1")
                {
                    // The 20-second wait comes before the re-check, so a Basic.DoubleSwitch
                    // started by other means during the wait is not started twice.
                    Thread.Sleep(20000);
                    Process[] sProcess = Process.GetProcessesByName("Basic.DoubleSwitch");
                    if (sProcess.Length < 1)
                    {
                        Process p = new Process();
                        string path = System.IO.Path.Combine(Application.StartupPath, "Basic.DoubleSwitch.exe");
                        p.StartInfo = new ProcessStartInfo(path);

                        // The handler is attached before Start, so this new process is watched
                        // like the first one.
                        p.EnableRaisingEvents = true;
                        p.Exited += new EventHandler(process_Exited);
                        p.Start();
                    }

                }
                else
                {
                    // Basic.DoubleSwitch is killed first, then every Dog process, this one included.
                    Process[] sBasicProcess = Process.GetProcessesByName("Basic.DoubleSwitch");
                    for (int i = 0; i < sBasicProcess.Length; i++)
                    {
                        sBasicProcess[i].Kill();
                    }

                    Process[] sBasicDogProcess = Process.GetProcessesByName("Basic.DoubleSwitch.Dog");
                    for (int i = 0; i < sBasicDogProcess.Length; i++)
                    {
                        sBasicDogProcess[i].Kill();

                    }
                }

            }
            catch (Exception ex)
            {
                // Errors from the process calls are only logged here.
                LogHelper.Error("重新启动Basic.DoubleSwitch出错：" + ex.Message + "\r\n" + ex.StackTrace);

            }
        }

        private static void process_Exited(object sender, EventArgs e)
        {
            run_MAS_BackupCenter();
        }
    }
}
