/*
 * Integration tests for the Mysql wrapper against a live database, and for its memcached-backed
 * query. The server settings are read from the environment, with local defaults. Each test makes
 * its own table with a random name, so the tests cannot see each other's rows.
 */
using System;
using System.IO;
using bravebex.db;
using bravebex.MemcacheClient;
using bravebex.security;
using Xunit;

namespace bravebex.tests
{
    /// <summary>
    /// Runs against the MariaDB and memcached servers that test.sh starts; the settings come from
    /// QSLIB_DB_USER, QSLIB_DB_PASS, QSLIB_DB_HOST, QSLIB_DB_PORT, QSLIB_DB_NAME and QSLIB_MEMCACHED.
    /// </summary>
    public class MysqlTests
    {
        static string env(string name, string def)
        {
            return Environment.GetEnvironmentVariable(name) ?? def;
        }

        /// <summary>
        /// The password is a parameter so the refused-login case can reuse every other setting with
        /// a wrong password.
        /// </summary>
        static Mysql open(string pass)
        {
            return new Mysql(env("QSLIB_DB_USER", "qslib"), pass, env("QSLIB_DB_HOST", "127.0.0.1"),
                env("QSLIB_DB_PORT", "3306"), env("QSLIB_DB_NAME", "qslib_test"));
        }

        static Mysql open()
        {
            return open(env("QSLIB_DB_PASS", "qslib_pass"));
        }

        static string newTable(Mysql db)
        {
            // "t_" plus 32 hex digits makes a 34-character name.
            string t = "t_" + Guid.NewGuid().ToString("N");
            db.execute("create table " + t + " (id int primary key, name varchar(20))");
            db.execute("insert into " + t + " values (1, 'a'), (2, 'b')");
            return t;
        }

        [Fact]
        public void execute_query_line_disconnect_and_connect_again()
        {
            Mysql db = open();
            Assert.True(db.connnect());
            string t = newTable(db);
            // execute returns the number of affected rows: only row 2 matches, so 1.
            Assert.Equal(1, db.execute("update " + t + " set name = 'c' where id = 2"));

            Assert.True(db.query("select id, name from " + t + " order by id"));
            // line returns one row as an object array per call, in query order, and null once the
            // rows run out.
            Assert.Equal(new object[] { 1, "a" }, db.line());
            Assert.Equal(new object[] { 2, "c" }, db.line());
            Assert.Null(db.line());

            db.disconnect();
            // A disconnected instance must be able to connect again. The delete then removes both
            // rows and returns 2.
            Assert.True(db.connnect());
            Assert.Equal(2, db.execute("delete from " + t));
            db.execute("drop table " + t);
            db.disconnect();
        }

        [Fact]
        public void bad_statement_and_refused_login_fail_with_their_type_and_are_logged()
        {
            Mysql db = open();
            // There is no connnect call before this, so query is expected to open the connection
            // itself.
            Assert.False(db.query("selec 1"));
            Assert.Equal(MysqlErrorMsgType.Sql语句错误, db.LastErrType);
            Assert.Equal(0, db.execute("insert into no_such_table_qslib values (1)"));
            // A failing execute returns 0 and sets a different type than a syntax error.
            Assert.Equal(MysqlErrorMsgType.其他错误, db.LastErrType);
            // An error does not stick: the next good statement succeeds.
            Assert.True(db.query("select 1"));

            Mysql refused = open("wrong-password");
            Assert.False(refused.connnect());
            Assert.Equal(MysqlErrorMsgType.数据库链接错误, refused.LastErrType);
            Assert.False(refused.query("select 1"));
            // A query on an instance whose login was refused fails with the same connection type
            // as connnect.
            Assert.Equal(MysqlErrorMsgType.数据库链接错误, refused.LastErrType);

            // This is the daily file Log.write appends to. Both the missing table and the server's
            // "Access denied" text must have been written there.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log",
                DateTime.Now.ToString("yyyyMMdd") + ".log"));
            Assert.Contains("no_such_table_qslib", log);
            Assert.Contains("Access denied", log);
        }

        [Fact]
        public void query_memcache_reads_the_database_first_and_memcached_after()
        {
            Mysql db = open();
            string t = newTable(db);
            string sql = "select id from " + t + " order by id";

            // Without the "qslib" instance it is a plain query.
            Assert.True(db.query_memcache(sql, 60));
            Assert.Equal(new object[] { 1 }, db.line());

            MemcachedClient.Setup("qslib", env("QSLIB_MEMCACHED", "127.0.0.1:11211"));
            Assert.True(db.query_memcache(sql, 60));
            // The cache key is "qslib" followed by the 32-hex-digit MD5 of the SQL text.
            Assert.NotNull(MemcachedClient.GetInstance("qslib").Get("qslib" + Security.md5(sql)));
            db.execute("delete from " + t + " where id = 1");

            // Row 1 is already deleted, yet rows 1 and 2 still come back. This shows the result
            // was read from memcached during its 60-second life, not from the table.
            Assert.True(db.query_memcache(sql, 60));
            Assert.Equal(new object[] { 1 }, db.line());
            Assert.Equal(new object[] { 2 }, db.line());
            Assert.Null(db.line());

            Assert.False(db.query_memcache("selec " + t, 60));
            // A failed statement returns false and leaves nothing in the cache under its key.
            Assert.Null(MemcachedClient.GetInstance("qslib").Get("qslib" + Security.md5("selec " + t)));
            db.execute("drop table " + t);
        }
    }
}
