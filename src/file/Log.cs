using System;
using System.IO;

namespace bravebex.file
{
    public enum LogType
    {
        数据库错误
    }

    /// <summary>
    /// Appends one timestamped line a call to a daily file in the log folder beside the running
    /// program; a failure to write is swallowed.
    /// </summary>
    public class Log
    {
        public static void write(Exception e)
        {
            write(e.ToString());
        }

        public static void write(string msg, LogType type)
        {
            write(type.ToString() + "\t" + msg);
        }

        public static void write(string msg)
        {
            try
            {
                DateTime now = DateTime.Now;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + msg + "\r\n");
            }
            catch { }
        }
    }
}
