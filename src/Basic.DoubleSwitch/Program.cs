using System;
using System.Windows.Forms;
using Basic.Framework.Utils.Log;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 双机热备程序入口及各监测线程共用的状态
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 主窗口
        /// </summary>
        public static FrmMain main = null;

        /// <summary>
        /// 对端应用程序是否运行中（对端心跳帧第2字节）
        /// </summary>
        public static bool BackupIsRun = false;

        /// <summary>
        /// 本机应用程序已退出标记
        /// </summary>
        public static bool ProgExitFlag = false;

        /// <summary>
        /// 本机是否已启动应用程序
        /// </summary>
        public static bool ProgState = false;

        /// <summary>
        /// 是否收到对端心跳
        /// </summary>
        public static bool TcpIpState = false;

        /// <summary>
        /// 主库镜像角色，-1为数据库无法连接
        /// </summary>
        public static int MainMirroringRole = -1;

        /// <summary>
        /// 主库镜像状态，-1为数据库无法连接
        /// </summary>
        public static int MainMirroringState = -1;

        /// <summary>
        /// 备库镜像角色，-1为数据库无法连接
        /// </summary>
        public static int BackMirroringRole = -1;

        /// <summary>
        /// 备库镜像状态，-1为数据库无法连接
        /// </summary>
        public static int BackMirroringState = -1;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            main = new FrmMain();
            Application.Run(main);
        }

        /// <summary>
        /// 界面提示信息，同时写入提示日志
        /// </summary>
        public static void InfoShow(string msg)
        {
            LogHelper.Info(msg);
            if (main != null)
            {
                main.ShowInfo(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg);
            }
        }

        /// <summary>
        /// 调试日志
        /// </summary>
        public static void InfoDebug(string msg)
        {
            LogHelper.Debug(msg);
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        public static void InfoErr(string msg)
        {
            LogHelper.Error(msg);
        }
    }
}
