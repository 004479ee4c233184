using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Basic.Framework.DataAccess;
using MySqlConnector;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 数据库自动备份：每小时检查一次，在 AutoBackUpDbHour 点把数据库备份到 AutoBackUpDbPath，
    /// 只保留最新的 AutoBackUpDbCount 个文件
    /// </summary>
    public class DbBackUpManage
    {
        private Thread m_DbBackUpThread;
        private bool _isRun = false;
        Basic.Framework.DataAccess.DbHelper dbhelper = new DbHelper();

        public DbBackUpManage()
        {
            dbhelper.DbType = ConfigClass.dbtype.ToLower() == "mysql" ? DbType.MySql : DbType.SqlServer;
        }

        public void Start()
        {
            if (_isRun)
                return;

            _isRun = true;
            m_DbBackUpThread = new Thread(new ThreadStart(DbBackUpThread));
            m_DbBackUpThread.Priority = ThreadPriority.Lowest;
            m_DbBackUpThread.IsBackground = true;
            m_DbBackUpThread.Start();
        }

        public void Stop()
        {
            _isRun = false;
        }

        private void DbBackUpThread()
        {
            while (_isRun)
            {
                try
                {
                    // 保留数量为0或以下时不备份；设置不是数字时抛出异常并记录，一小时后再检查
                    int count = int.Parse(ConfigClass.AutoBackUpDbCount);
                    if (count > 0 && DateTime.Now.Hour == int.Parse(ConfigClass.AutoBackUpDbHour))
                    {
                        BackUp(count);
                    }
                }
                catch (Exception ex)
                {
                    Program.InfoErr("数据库自动备份失败：" + ex.Message + "\r\n" + ex.StackTrace);
                }
                Thread.Sleep(60 * 60 * 1000);
            }
        }

        /// <summary>
        /// 备份数据库，并删除较旧的备份文件
        /// </summary>
        /// <param name="count">保留的文件数量</param>
        private void BackUp(int count)
        {
            dbhelper.ConnectionString = ConfigClass.BackupZbj == "1" ? ConfigClass.MainConStr : ConfigClass.BackConStr;
            Directory.CreateDirectory(ConfigClass.AutoBackUpDbPath);
            string ext = dbhelper.DbType == DbType.MySql ? ".sql" : ".bak";
            string file = Path.Combine(ConfigClass.AutoBackUpDbPath, ConfigClass.db + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ext);
            if (dbhelper.DbType == DbType.MySql)
            {
                using (MySqlConnection conn = new MySqlConnection(dbhelper.ConnectionString))
                using (MySqlCommand cmd = conn.CreateCommand())
                using (MySqlBackup mb = new MySqlBackup(cmd))
                {
                    conn.Open();
                    mb.ExportToFile(file);
                }
            }
            else
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("@db", ConfigClass.db);
                parameters.Add("@file", file);
                dbhelper.ExecuteNonQuery("backup database @db to disk = @file", parameters);
            }
            Program.InfoShow("数据库自动备份完成：" + file);

            // 文件名含备份时间，按名称倒序即新到旧
            string[] files = Directory.GetFiles(ConfigClass.AutoBackUpDbPath, ConfigClass.db + "_*" + ext).OrderByDescending(f => f).ToArray();
            for (int i = count; i < files.Length; i++)
            {
                File.Delete(files[i]);
            }
        }
    }
}
