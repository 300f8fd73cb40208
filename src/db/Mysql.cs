/*
 * Wraps one MySQL connection that opens lazily, runs text SQL and hands result rows back one at a
 * time as object arrays, optionally through a memcached copy of whole result sets. query and
 * execute connect on demand, drop the connection after a failure so the next call reconnects, and
 * record the outcome in LastErrType; failures are logged and reported through the return value.
 * line reads either from the live reader left by query or from the row list filled by
 * query_memcache, chosen by isMemCacheGetValue. Only one reader and command are kept at a time,
 * and clear releases them before each new statement.
 */
using System;
using System.Collections;
using System.Data;
using MySql.Data.MySqlClient;

using bravebex.file;
using bravebex.security;
using bravebex.MemcacheClient;

namespace bravebex.db
{
    public class  Mysql
    {
        /// <summary>
        /// Holds the connection settings; the constructor fills it and connnect builds each new
        /// MySqlConnection from its string.
        /// </summary>
        MySqlConnectionStringBuilder connBuilder = new MySqlConnectionStringBuilder();

        /// <summary>
        /// Reader of the last query, consumed by line and closed by clear.
        /// </summary>
        MySqlDataReader mdr;
        MySqlCommand cmd;

        /// <summary>
        /// True only between a successful Open and the next failure or disconnect; query and
        /// execute reconnect whenever it is false.
        /// </summary>
        bool connect_b;
        MySqlConnection connection;

        private Mysql()
        {

        }

        /// <summary>
        /// The reader is closed before the command is disposed, errors ignored, because a MySQL
        /// connection allows only one open reader and the next command would fail while it stays
        /// open.
        /// </summary>
        private void clear()
        {
            if (mdr != null)
            {
                try { mdr.Close(); }
                catch { }
                try { mdr.Dispose(); }
                catch { }
                mdr = null;
            }
            if (cmd != null)
            {
                try { cmd.Dispose(); }
                catch { }
                cmd = null;
            }
            
        }

        public Mysql(string dbuser, string dbpass, string dbip, string dbport,string dbname)
        {
            try
            {
                connBuilder.Clear();
            }catch{}

            // Keys are MySQL connection-string keywords.
            connBuilder.Add("User Id", dbuser);
            connBuilder.Add("Password", dbpass);
            connBuilder.Add("Data Source", dbip);
            connBuilder.Add("Port", dbport);
            connBuilder.Add("Database", dbname);
        }

        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <returns>bool:连接数据库是否成功</returns>
        public bool connnect()
        {
            // An open connection is reused; otherwise any leftover reader and command are released
            // first.
            if (connect_b) return true;
            clear();
            connection = new MySqlConnection(connBuilder.ConnectionString);
            try
            {
                connection.Open();
                connect_b = true;
            }
            catch (Exception e)
            {
                Log.write(e);
                // Dropped so that query, which retries with connnect, keeps this error type.
                connection = null;
                LastErrType = MysqlErrorMsgType.数据库链接错误;
            }
            return connect_b;
        }

        /// <summary>
        /// 断开数据库
        /// </summary>
        public void disconnect()
        {
            if (!connect_b) return;
            // The flag is cleared first so a failing Close still leaves the object ready to
            // reconnect.
            connect_b = false;
            clear();
            try
            {
                connection.Close();
            }
            catch
            { }
            connection = null;
        }


        /// <summary>
        /// 查询并存储结果集
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public bool query(string sql)
        {
            // lock(this) serialises query and execute on one instance, since they share cmd, mdr
            // and the connection; line does not take it.
            lock (this)
            {
                if (!connect_b)
                {
                    // The result of connnect is ignored: on failure connection is null and the
                    // command below throws into the catch.
                    connnect();
                }

                // Switches line back to reading the live reader.
                isMemCacheGetValue = false;

                this.clear();
                try
                {
                    cmd = new MySqlCommand(sql, connection);
                    cmd.CommandType = CommandType.Text;
                    // The reader stays open for line to consume until the next clear.
                    mdr = cmd.ExecuteReader();
                    LastErrType = MysqlErrorMsgType.执行正确;
                    return true;
                }
                catch (Exception e)
                {
                    // A null connection means connnect already failed, so LastErrType keeps its
                    // link-error value; otherwise the statement is blamed and the connection
                    // dropped.
                    if (connection != null)
                    {
                        LastErrType = MysqlErrorMsgType.Sql语句错误;
                        try
                        {
                            connection.Close();
                        }
                        catch { }
                        connection = null;
                    }
                    Log.write(e);
                    connect_b = false;
                    return false;

                }
            }
        }

        bool isMemCacheGetValue = false;
        /// <summary>
        /// Returns cached rows for sql when present, else runs it, reads every row into memlist and
        /// caches the list for time seconds; either way line then replays memlist from the start.
        /// </summary>
        public bool query_memcache(string sql, int time)
        {
            isMemCacheGetValue = false;

            memlistindex = 0;
            memlist.Clear();
            // Without a memcached instance registered as "qslib", the call falls back to a plain
            // query and line reads the live reader.
            if (!MemcachedClient.Exists("qslib"))
            {
                Log.write("qslib.dll MemCache没有找到qslib实例，请先初始化该实例");
                return query(sql);
            }
            MemcachedClient mem = MemcachedClient.GetInstance("qslib");
            try
            {
                // The key is "qslib" plus the MD5 of the SQL text, so only identical SQL text
                // shares an entry.
                object obj = mem.Get("qslib" + Security.md5(sql));
                if (obj != null)
                { 
                    memlist = (ArrayList)obj;
                    isMemCacheGetValue = true;
                    LastErrType = MysqlErrorMsgType.执行正确;
                    return true;
                }

                if (!query(sql))
                    return false;

                object[] o = null;
                // query has set isMemCacheGetValue to false, so line reads the live reader here
                // until it returns null.
                while ((o = this.line())!= null)
                {
                    memlist.Add(o);
                }
                // time * TicksPerSecond is computed as long: time = 60 gives 600,000,000 ticks, a
                // 60-second expiry.
                if (!mem.Set("qslib" + Security.md5(sql), memlist, new TimeSpan(time * TimeSpan.TicksPerSecond)))
                {
                    // A failed Set is only logged; the rows already read are still returned.
                    Log.write("query_memcache set error: ", LogType.数据库错误);
                }

                // memlistindex is still 0, so the first line call returns the first row.
                isMemCacheGetValue = true;
                LastErrType = MysqlErrorMsgType.执行正确;
                return true;
            }
            catch (Exception e)
            {
                Log.write("query_memcache error: " + e.ToString(), LogType.数据库错误);
                // Errors from the cache client or from reading rows return false without updating
                // LastErrType.
                return false;
            }
        }


        /// <summary>
        /// 执行SQL语句，insert into update delete create drop等
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>int:执行的结果数量</returns>
        public int  execute(string sql)
        {
            lock (this)
            {
                if (!connect_b)
                {
                    connnect();
                }
                this.clear();
                try
                {
                    cmd = new MySqlCommand(sql, connection);
                    cmd.CommandType = CommandType.Text;

                    LastErrType = MysqlErrorMsgType.执行正确;
                    // ExecuteNonQuery returns the affected row count; LastErrType is set before it
                    // runs and overwritten in the catch if it throws.
                    return cmd.ExecuteNonQuery();

                }
                catch (Exception e)
                {
                    try
                    {
                        // connection is null here when connnect failed; the resulting exception is
                        // swallowed.
                        connection.Close();
                    }
                    catch { }
                    connection = null;
                    Log.write(e);
                    connect_b = false;
                    LastErrType = MysqlErrorMsgType.其他错误;
                    // 0 is returned both for no affected rows and for failure, so callers check
                    // LastErrType to tell them apart.
                    return 0;
                }
            }
        }

        ArrayList memlist = new ArrayList();
        int memlistindex = 0;

        /// <summary>
        /// Returns the next row as an array of column values, or null when rows are exhausted or
        /// there is no result; each call advances one row.
        /// </summary>
        public object[]  line()
        {
            object[] sp;

            if (isMemCacheGetValue)
            {
                if (memlistindex < memlist.Count)
                {
                    sp = (object[])memlist[memlistindex];
                    memlistindex++;

                    return sp;
                }else
                    return null;
            }

            if (mdr == null)
            {
                return null;
            }

            object[] values = null;
            int fieldCount = 0;
            if (mdr.Read())
            {
                values = new object[mdr.FieldCount];
                // GetValues fills the array and returns the number of columns copied; a row with
                // no columns is reported as null, like the end of rows.
                fieldCount = mdr.GetValues(values);
            }
            if (fieldCount > 0)
                return values;
            else
                return null;
        }

        public MysqlErrorMsgType LastErrType;
        public static bool useMemCached = false;
    }
}
