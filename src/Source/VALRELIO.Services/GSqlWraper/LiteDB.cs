/*
 * Runs SQL text on SQLite, opening and disposing a new connection from the static ConnectionString
 * on each call, so that property must be set before first use. CreateCommand is the single path to
 * a command: it rewrites ODBC timestamp escapes, then hands a LiteDBParameters wrapper to the
 * caller's callback to bind :NAME values. The query methods pass each row to a caller callback
 * that fills a new T.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VALRELIO.Services.GSqlWraper
{
    /// <summary>
    /// 轻量数据库访问：在SQLite上执行通用SQL（:NAME参数、以;分隔的批语句、ODBC时间戳转义）
    /// </summary>
    public static class LiteDB
    {
        /// <summary>
        /// SQLite连接字符串，由调用方设置
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// 执行批语句，返回各语句改变的行数之和
        /// </summary>
        public static int ExecuteNonQuery(string strSQL, Action<LiteDBParameters> setParams)
        {
            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                return CreateCommand(conn, strSQL, setParams).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 取第一行映射为对象，无行时返回null
        /// </summary>
        public static T ExecuteAndGetInstance<T>(string strSQL, Action<IDataReader, T> map, Action<LiteDBParameters> setParams) where T : class, new()
        {
            // All rows are read and mapped before the first is picked, so the query should return
            // one row; an empty result gives null.
            List<T> list = ExecuteAndGetInstanceList(strSQL, map, setParams);
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// 取所有行映射为对象列表
        /// </summary>
        public static List<T> ExecuteAndGetInstanceList<T>(string strSQL, Action<IDataReader, T> map, Action<LiteDBParameters> setParams) where T : class, new()
        {
            List<T> list = new List<T>();
            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (SqliteDataReader dr = CreateCommand(conn, strSQL, setParams).ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The map callback receives the reader already positioned on the current
                        // row and fills the newly constructed item.
                        T item = new T();
                        map(dr, item);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        private static SqliteCommand CreateCommand(SqliteConnection conn, string strSQL, Action<LiteDBParameters> setParams)
        {
            SqliteCommand cmd = conn.CreateCommand();
            //ODBC时间戳转义 {ts'yyyy-MM-dd HH:mm:ss'} 改为普通字符串
            cmd.CommandText = Regex.Replace(strSQL, @"\{ts\s*'([^']*)'\s*\}", "'$1'");
            // Without a callback no parameter is added; parameters bind by name, so the order of
            // AddWithValue calls does not matter.
            if (setParams != null)
                setParams(new LiteDBParameters(cmd));
            return cmd;
        }
    }

    /// <summary>
    /// LiteDB的参数集，绑定SQL中的 :NAME
    /// </summary>
    public class LiteDBParameters
    {
        private SqliteCommand m_Command;

        internal LiteDBParameters(SqliteCommand cmd)
        {
            m_Command = cmd;
        }

        public void AddWithValue(string strName, DbType dbType, object value)
        {
            SqliteParameter param = m_Command.CreateParameter();
            // Callers pass the bare name, so F_NAME binds the :F_NAME placeholder.
            param.ParameterName = ":" + strName;
            param.DbType = dbType;
            // A null value is stored as DBNull.Value, which ADO.NET uses for SQL NULL.
            param.Value = value ?? DBNull.Value;
            m_Command.Parameters.Add(param);
        }
    }
}
