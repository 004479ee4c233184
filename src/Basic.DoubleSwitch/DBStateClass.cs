using System;
using System.Collections.Generic;
using System.Threading;
using Basic.Framework.DataAccess;

namespace Basic.DoubleSwitch
{
    /// <summary>
    /// 数据库状态检测：每秒读取主库、备库的镜像角色与状态，无法连接时为 -1/-1
    /// </summary>
    public class DBStateClass
    {
        private Thread m_DBStateThread;
        private bool _isRun = false;
        Basic.Framework.DataAccess.DbHelper dbhelper = new DbHelper();

        public DBStateClass()
        {
            // 与 DBSwitchClass 相同：mysql 以外都按 SQL Server 处理
            dbhelper.DbType = ConfigClass.dbtype.ToLower() == "mysql" ? DbType.MySql : DbType.SqlServer;
        }

        public void Start()
        {
            if (_isRun)
                return;

            if (m_DBStateThread != null)
                m_DBStateThread.Join();
            _isRun = true;
            m_DBStateThread = new Thread(new ThreadStart(DBStateThread));
            m_DBStateThread.Priority = ThreadPriority.Lowest;
            m_DBStateThread.Start();
        }

        public void Stop()
        {
            _isRun = false;
        }

        private void DBStateThread()
        {
            while (_isRun)
            {
                try
                {
                    int[] state = ReadState(ConfigClass.MainConStr);
                    Program.MainMirroringRole = state[0];
                    Program.MainMirroringState = state[1];
                    state = ReadState(ConfigClass.BackConStr);
                    Program.BackMirroringRole = state[0];
                    Program.BackMirroringState = state[1];
                }
                catch (Exception ex)
                {
                    Program.InfoErr("DBStateThread数据库状态检测线程异常:" + ex.Message + "\r\n" + ex.StackTrace);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 读取一个库的镜像角色与状态
        /// </summary>
        /// <param name="constr">连接字符串</param>
        /// <returns>角色、状态；无法连接时为 -1、-1</returns>
        private int[] ReadState(string constr)
        {
            try
            {
                dbhelper.ConnectionString = constr;
                if (dbhelper.DbType == DbType.MySql)
                {
                    // MySQL 无镜像：角色为1，read_only 关闭时状态为4（可写），开启时为5（只读），
                    // 即 DBSwitchClass.DatabaseReadOnly / UnDatabaseReadOnly 的判断条件
                    System.Data.DataTable dt = dbhelper.ExecuteDataTable("select @@global.read_only", null);
                    return new int[] { 1, Convert.ToInt32(dt.Rows[0][0]) == 0 ? 4 : 5 };
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("@db", ConfigClass.db);
                System.Data.DataTable ms = dbhelper.ExecuteDataTable("select mirroring_role, mirroring_state from sys.database_mirroring where database_id = DB_ID(@db)", parameters);
                if (ms.Rows.Count == 0)
                {
                    return new int[] { -1, -1 };
                }
                // 未配置镜像时为NULL，记为0
                return new int[] { ms.Rows[0][0] == DBNull.Value ? 0 : Convert.ToInt32(ms.Rows[0][0]),
                    ms.Rows[0][1] == DBNull.Value ? 0 : Convert.ToInt32(ms.Rows[0][1]) };
            }
            catch (Exception ex)
            {
                Program.InfoDebug("读取数据库状态失败：" + ex.Message);
                return new int[] { -1, -1 };
            }
        }
    }
}
