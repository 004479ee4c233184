// 代替厂商框架 Basic.Framework 的数据访问类（stub）：只含本程序调用的成员。
// MySQL 交给 MySqlConnector，SQL Server 交给 System.Data.SqlClient。
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySqlConnector;

namespace Basic.Framework.DataAccess
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DbType
    {
        MySql,
        SqlServer
    }

    /// <summary>
    /// 数据库访问帮助类
    /// </summary>
    public class DbHelper
    {
        /// <summary>
        /// 数据库类型
        /// </summary>
        public DbType DbType { get; set; }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// 执行SQL语句，返回影响行数
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, null);
        }

        /// <summary>
        /// 执行带参数的SQL语句，返回影响行数
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数名与值，可为null</param>
        public int ExecuteNonQuery(string sql, IDictionary<string, object> parameters)
        {
            using (DbConnection conn = CreateConnection())
            using (DbCommand cmd = CreateCommand(conn, sql, parameters))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行带参数的查询，返回结果表
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数名与值，可为null</param>
        public DataTable ExecuteDataTable(string sql, IDictionary<string, object> parameters)
        {
            using (DbConnection conn = CreateConnection())
            using (DbCommand cmd = CreateCommand(conn, sql, parameters))
            {
                conn.Open();
                DataTable dt = new DataTable();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
                return dt;
            }
        }

        private DbConnection CreateConnection()
        {
            if (DbType == DbType.MySql)
            {
                return new MySqlConnection(ConnectionString);
            }
            return new SqlConnection(ConnectionString);
        }

        private static DbCommand CreateCommand(DbConnection conn, string sql, IDictionary<string, object> parameters)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    DbParameter param = cmd.CreateParameter();
                    param.ParameterName = p.Key;
                    param.Value = p.Value;
                    cmd.Parameters.Add(param);
                }
            }
            return cmd;
        }
    }
}
