/*
 * Runs two hourly background cleanup loops that Start launches together and Stop ends through the
 * shared _isRun flag. One purges binary logs older than a configured number of months from this
 * host's database server. The other deletes dated debug-log folders older than a configured age
 * under a configured root. Each loop catches and logs its own errors and keeps running, so a bad
 * setting only costs that pass.
 */
using System;
using System.IO;
using System.Threading;
using Basic.Framework.DataAccess;

namespace Basic.DoubleSwitch
{
    public class SyncLogManage
    {
        private Thread m_SyncLogThread;
        private Thread m_SyncDebugThread;
        private bool _isRun = false;
        Basic.Framework.DataAccess.DbHelper dbhelper = new DbHelper();
        public SyncLogManage()
        {
            // Uses the same dbtype mapping as the switch class: only "mysql", in any case, selects
            // MySQL.
            if (ConfigClass.dbtype.ToLower() == "mysql")
            {
                dbhelper.DbType = DbType.MySql;
            }
            else if (ConfigClass.dbtype.ToLower() == "mssql")
            {
                dbhelper.DbType = DbType.SqlServer;
            }
            else 
            {
                dbhelper.DbType = DbType.SqlServer;
            }
        }

        public void Start()
        {
            // A second Start while the flag is set is ignored.
            if (_isRun)
                return;

            _isRun = true;
            m_SyncLogThread = new Thread(new ThreadStart(ClearSyncLog));
            m_SyncLogThread.Priority = ThreadPriority.Lowest;
            m_SyncLogThread.IsBackground = true;
            m_SyncLogThread.Start();

            m_SyncDebugThread = new Thread(new ThreadStart(ClearDebugLog));
            m_SyncDebugThread.Priority = ThreadPriority.Lowest;
            m_SyncDebugThread.IsBackground = true;
            m_SyncDebugThread.Start();
        }

        public void Stop()
        {
            _isRun = false;
        }

        private void ClearSyncLog()
        {
            while (_isRun)
            {
                try
                {
                    // The connection string is set again on every pass, from the same host choice
                    // as the switch loop.
                    if (ConfigClass.BackupZbj == "1")
                    {
                        dbhelper.ConnectionString = ConfigClass.MainConStr;
                    }
                    else
                    {
                        dbhelper.ConnectionString = ConfigClass.BackConStr;
                    }
                    DateTime today = DateTime.Now;
                    // int.Parse throws on text that is not a number. The catch below logs it, and
                    // the purge is tried again after the hour. A value of zero or less skips the
                    // purge.
                    int months = int.Parse(ConfigClass.AutoClearSyncLogMth);
                    if (months > 0)
                    {
                        // The cut-off is now minus the configured months, written with the
                        // invariant culture as yyyy-MM-dd HH:mm:ss so the literal does not depend
                        // on the machine's locale. With 3, logs older than three months before now
                        // are purged.
                        string sql = "PURGE MASTER LOGS BEFORE '" + today.AddMonths(-months).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "';";

                        dbhelper.ExecuteNonQuery(sql, null);
                    }
                }
                catch (Exception ex)
                {
                    Basic.Framework.Utils.Log.LogHelper.Error("清除mysql同步日志失败,详细信息" + ex.Message + ex.StackTrace);
                }
                // Stop is noticed only after this hour-long sleep ends; as a background thread
                // it does not keep the process alive meanwhile.
                Thread.Sleep(60 * 60 * 1000);
            }
        }
        private void ClearDebugLog()
        {
            string time = string.Empty;
            DateTime dt = new DateTime();
            TimeSpan ts = new TimeSpan();
            while (_isRun)
            {
                try {
                    if (Directory.Exists(ConfigClass.AutoClearDebugLogPath))
                    {
                        DirectoryInfo directory = new DirectoryInfo(ConfigClass.AutoClearDebugLogPath);
                        DirectoryInfo[] allyear = directory.GetDirectories();
                        foreach (DirectoryInfo year in allyear)
                        {
                            DirectoryInfo[] allmonth = year.GetDirectories();
                            foreach (DirectoryInfo month in allmonth)
                            {
                                // Expects root\<year>\<folder>, where the folder name starts with
                                // yyyyMMdd. A name shorter than 8 characters or not a date is
                                // skipped.
                                if (month.Name.Length < 8)
                                    continue;
                                time = month.Name.Substring(0, 4) + "-" + month.Name.Substring(4, 2) + "-" + month.Name.Substring(6, 2);
                                if (!DateTime.TryParse(time, out dt))
                                    continue;
                                ts = DateTime.Now - dt;
                                // Months are counted as 30 days and the test is strict. With a
                                // setting of 2, a folder 61 days old gives 2.03 > 2 and is
                                // deleted, while one 60 days old gives exactly 2 and is kept. The
                                // setting is parsed for every folder, so a non-numeric value
                                // throws and ends the whole pass.
                                if (ts.TotalDays / 30 > int.Parse(ConfigClass.AutoClearDebugLogMth))
                                {                                    
                                    // Deletes the folder and all its contents. If that throws, the
                                    // rest of this pass is abandoned until the next hour.
                                    Directory.Delete(month.FullName,true);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Basic.Framework.Utils.Log.LogHelper.Error("清除mysql同步日志失败,详细信息" + ex.Message + ex.StackTrace);
                }
                Thread.Sleep(60 * 60 * 1000);
            }
        }
    }
}
