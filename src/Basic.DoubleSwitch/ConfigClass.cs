/*
 * Holds the hot-standby settings as public static strings that any part of the program reads
 * directly, and moves them to and from BackConfig.ini in the application's startup folder.
 * GetConfig reads every key from the Database and Backupdb sections and stores the raw text
 * without parsing or checking it. It then derives the main and backup connection strings from the
 * database fields. SetConfig writes the in-memory values back, but only a subset of the keys, and
 * it neither rereads the file nor rebuilds the connection strings. BackUpMainClass calls GetConfig
 * before deciding whether to start anything.
 */
using System;
using System.Windows.Forms;

namespace Basic.DoubleSwitch
{
    /// <summary>
    ///双机切换程序参数配置
    /// </summary>
    public class ConfigClass
    {
        /// <summary>
        /// 主库连接字符串
        /// </summary>
        public static String MainConStr = String.Empty;

        /// <summary>
        /// 备库连接字符串
        /// </summary>
        public static String BackConStr = String.Empty;

        /// <summary>
        /// 主库ip地址
        /// </summary>
        public static String server = String.Empty;

        /// <summary>
        /// 备库ip地址
        /// </summary>
        public static String bserver = String.Empty;

        /// <summary>
        /// 数据库名称
        /// </summary>
        public static String db = String.Empty;

       /// <summary>
       /// 数据用户名
       /// </summary>
        public static String user = String.Empty;

        /// <summary>
        /// 数据库密码
        /// </summary>
        public static String pass = String.Empty;

        /// <summary>
        /// 是否开启双机热备功能
        /// </summary>
        public static String isbackup = String.Empty;

        /// <summary>
        /// 是否开启数据库切换功能
        /// </summary>
        public static String isdbbackup = String.Empty;

        /// <summary>
        /// 监测的应用程序，以|分隔，不含.exe的为Windows服务
        /// </summary>
        public static String PFilePath = String.Empty;

        /// <summary>
        /// 本机角色：1为主机，2为备机
        /// </summary>
        public static String BackupZbj = String.Empty;

        /// <summary>
        /// ip地址1
        /// </summary>
        public static String IP1 = String.Empty;

        /// <summary>
        /// ip地址2
        /// </summary>
        public static String IP2 = String.Empty;

        /// <summary>
        /// ip3
        /// </summary>
        public static String IP3 = String.Empty;

        /// <summary>
        /// 是否自动获取本地网络虚拟出来的ip
        /// </summary>
        public static String isAutoIP3 = String.Empty;

        /// <summary>
        /// 公共IP（IP3）的子网掩码
        /// </summary>
        public static String IPMask = String.Empty;

        /// <summary>
        /// 端口1
        /// </summary>
        public static String Port1 = String.Empty;

        /// <summary>
        /// 端口2
        /// </summary>
        public static String Port2 = String.Empty;

        /// <summary>
        /// 是否同步日志
        /// </summary>
        public static String BackupIslog = String.Empty;

        /// <summary>
        /// 关闭超时时间(秒)
        /// </summary>
        public static String CloseTimeOut = String.Empty;

        /// <summary>
        /// 开启超时时间（秒）
        /// </summary>
        public static String OpenTimeOut = String.Empty;

        /// <summary>
        /// 数据库类型：mysql，其余按SqlServer
        /// </summary>
        public static String dbtype = String.Empty;

        /// <summary>
        /// 数据库异常切换功能
        /// </summary>
        public static String dbabnormalchg = String.Empty;

        /// <summary>
        /// 网络异常等待超时时间(秒)
        /// </summary>
        public static String NetworkErrorTimeOut = String.Empty;

        /// <summary>
        /// 自动清除数据库同步日志时间间隔（月）
        /// </summary>
        public static String AutoClearSyncLogMth = String.Empty;

        /// <summary>
        /// 自动清除Debug日志时间间隔（月）
        /// </summary>
        public static String AutoClearDebugLogMth = String.Empty;

        /// <summary>
        /// 自动清除Debug日志路径
        /// </summary>
        public static String AutoClearDebugLogPath = String.Empty;

        /// <summary>
        /// 自动备份数据库时间
        /// </summary>
        public static String AutoBackUpDbHour = String.Empty;

        /// <summary>
        /// 自动备份数据库路径
        /// </summary>
        public static String AutoBackUpDbPath = String.Empty;

        /// <summary>
        /// 自动备份数据库文件保留数量
        /// </summary>
        public static String AutoBackUpDbCount = String.Empty;

        /// <summary>
        /// 是否修改过配置
        /// </summary>
        public static Boolean iseditconfig = false;


        /// <summary>
        /// 得到程序配置
        /// </summary>
        public static void GetConfig()
        {

            // Every key is read from BackConfig.ini beside the executable.
            ConfigClass.server = MFuncClass.SysClass.IniReadValue("Database", "server", Application.StartupPath + "\\BackConfig.ini");
            // bserver feeds only BackConStr, while db, user and pass go into both connection
            // strings, so both carry the same database name and login.
            ConfigClass.bserver = MFuncClass.SysClass.IniReadValue("Database", "bserver", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.db = MFuncClass.SysClass.IniReadValue("Database", "db", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.user = MFuncClass.SysClass.IniReadValue("Database", "user", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.pass = MFuncClass.SysClass.IniReadValue("Database", "pass", Application.StartupPath + "\\BackConfig.ini");
            // dbtype is stored as read and is not interpreted anywhere in this class.
            ConfigClass.dbtype = MFuncClass.SysClass.IniReadValue("Database", "dbtype", Application.StartupPath + "\\BackConfig.ini");

            // BackUpMainClass.StartThread compares isbackup with "1" exactly, so values such as
            // "true" or "yes" leave the subsystem off.
            ConfigClass.isbackup = MFuncClass.SysClass.IniReadValue("Backupdb", "isbackup", Application.StartupPath + "\\BackConfig.ini");
            // isdbbackup and dbabnormalchg are read as plain text like every other key, and this
            // method adds no default of its own when a key is absent.
            ConfigClass.isdbbackup = MFuncClass.SysClass.IniReadValue("Backupdb", "isdbbackup", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.dbabnormalchg = MFuncClass.SysClass.IniReadValue("Backupdb", "dbabnormalchg", Application.StartupPath + "\\BackConfig.ini");
            // BackupZbj keeps whatever text the file holds; the role codes in its field comment
            // are not checked here.
            ConfigClass.BackupZbj = MFuncClass.SysClass.IniReadValue("Backupdb", "BackupZbj", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.IP1 = MFuncClass.SysClass.IniReadValue("Backupdb", "IP1", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.IP2 = MFuncClass.SysClass.IniReadValue("Backupdb", "IP2", Application.StartupPath + "\\BackConfig.ini");
            // IP3, isAutoIP3 and IPMask are read independently; nothing here ties IP3 to the mask
            // or clears it when isAutoIP3 is set.
            ConfigClass.IP3 = MFuncClass.SysClass.IniReadValue("Backupdb", "IP3", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.isAutoIP3 = MFuncClass.SysClass.IniReadValue("Backupdb", "isAutoIP3", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.IPMask = MFuncClass.SysClass.IniReadValue("Backupdb", "IPMask", Application.StartupPath + "\\BackConfig.ini");
            // Port1 and Port2 stay strings, so a consumer must convert them, and an empty or
            // non-numeric value reaches it unchanged.
            ConfigClass.Port1 = MFuncClass.SysClass.IniReadValue("Backupdb", "Port1", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.Port2 = MFuncClass.SysClass.IniReadValue("Backupdb", "Port2", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.BackupIslog = MFuncClass.SysClass.IniReadValue("Backupdb", "BackupIslog", Application.StartupPath + "\\BackConfig.ini");
            // CloseTimeOut and OpenTimeOut are kept as text and not range-checked, so zero or
            // negative numbers pass through unchanged.
            ConfigClass.CloseTimeOut = MFuncClass.SysClass.IniReadValue("Backupdb", "CloseTimeOut", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.OpenTimeOut = MFuncClass.SysClass.IniReadValue("Backupdb", "OpenTimeOut", Application.StartupPath + "\\BackConfig.ini");
            // The two month counts and the debug log path are read here, but unlike the
            // auto-backup keys, SetConfig never writes them back.
            ConfigClass.AutoClearSyncLogMth = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoClearSyncLogMth", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.AutoClearDebugLogMth = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoClearDebugLogMth", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.AutoClearDebugLogPath = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoClearDebugLogPath", Application.StartupPath + "\\BackConfig.ini");
            // AutoBackUpDbHour, AutoBackUpDbPath and AutoBackUpDbCount form the only group outside
            // the core database and network keys that SetConfig also saves.
            ConfigClass.AutoBackUpDbHour = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoBackUpDbHour", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.AutoBackUpDbPath = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoBackUpDbPath", Application.StartupPath + "\\BackConfig.ini");
            ConfigClass.AutoBackUpDbCount = MFuncClass.SysClass.IniReadValue("Backupdb", "AutoBackUpDbCount", Application.StartupPath + "\\BackConfig.ini");
            // Like CloseTimeOut and OpenTimeOut, NetworkErrorTimeOut is absent from SetConfig, so
            // a change made to it in memory does not reach the file.
            ConfigClass.NetworkErrorTimeOut = MFuncClass.SysClass.IniReadValue("Backupdb", "NetworkErrorTimeOut", Application.StartupPath + "\\BackConfig.ini");

            // MySqlConnector 与 SqlClient 都认这种连接字符串
            ConfigClass.MainConStr = "Server=" + server + ";Database=" + db + ";User ID=" + user + ";Password=" + pass;
            // Example: with server S1, bserver S2, db D, user U and pass P, MainConStr is
            // "Server=S1;Database=D;User ID=U;Password=P", and BackConStr differs only in naming
            // S2. The values are joined as they are, with no quoting.
            ConfigClass.BackConStr = "Server=" + bserver + ";Database=" + db + ";User ID=" + user + ";Password=" + pass;
        }

        /// <summary>
        /// 设置程序配置
        /// </summary>
        public static void SetConfig()
        {
            // SetConfig does not touch MainConStr or BackConStr. After changing server, bserver,
            // db, user or pass, call SetConfig and then GetConfig so the connection strings are
            // rebuilt from the saved file.
            MFuncClass.SysClass.IniWriteValue("Database", "server", ConfigClass.server, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Database", "bserver", ConfigClass.bserver, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Database", "db", ConfigClass.db, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Database", "user", ConfigClass.user, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Database", "pass", ConfigClass.pass, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Database", "dbtype", ConfigClass.dbtype, Application.StartupPath + "\\BackConfig.ini");

            // isbackup is written back, so the value BackUpMainClass checks at the next start is
            // the one held in memory when SetConfig ran.
            MFuncClass.SysClass.IniWriteValue("Backupdb", "isbackup", ConfigClass.isbackup, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "isdbbackup", ConfigClass.isdbbackup, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "dbabnormalchg", ConfigClass.dbabnormalchg, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "BackupZbj", ConfigClass.BackupZbj, Application.StartupPath + "\\BackConfig.ini");
            // IP1, IP2 and IP3 are written with no format check, so whatever was assigned in
            // memory lands in the file as it is.
            MFuncClass.SysClass.IniWriteValue("Backupdb", "IP1", ConfigClass.IP1, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "IP2", ConfigClass.IP2, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "IP3", ConfigClass.IP3, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "isAutoIP3", ConfigClass.isAutoIP3, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "IPMask", ConfigClass.IPMask, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "Port1", ConfigClass.Port1, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "Port2", ConfigClass.Port2, Application.StartupPath + "\\BackConfig.ini");
            // Each key is written by a separate call, so if one call throws, the keys written
            // before it stay updated and the rest keep their old values.
            MFuncClass.SysClass.IniWriteValue("Backupdb", "BackupIslog", ConfigClass.BackupIslog, Application.StartupPath + "\\BackConfig.ini");

            MFuncClass.SysClass.IniWriteValue("Backupdb", "AutoBackUpDbHour", ConfigClass.AutoBackUpDbHour, Application.StartupPath + "\\BackConfig.ini");
            MFuncClass.SysClass.IniWriteValue("Backupdb", "AutoBackUpDbPath", ConfigClass.AutoBackUpDbPath, Application.StartupPath + "\\BackConfig.ini");
            // AutoBackUpDbCount is the last key written, and neither method here changes
            // iseditconfig.
            MFuncClass.SysClass.IniWriteValue("Backupdb", "AutoBackUpDbCount", ConfigClass.AutoBackUpDbCount, Application.StartupPath + "\\BackConfig.ini");
        }




    }
}
