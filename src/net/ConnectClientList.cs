using System;
using System.Collections;
using bravebex.com;

namespace bravebex.net
{
    /// <summary>
    /// class ConnectClientList
    /// </summary>
    public class ConnectClientList
    {
        /// <summary>
        /// 返回客户端数量并顺便删除所有断开的客户端
        /// </summary>
        /// <returns></returns>
        public int count()
        {
            try
            {
                double t = Fun.DateTimeToUTC(DateTime.Now);
                // Locked like add: an ArrayList cannot take a removal and an add at once.
                lock (ccl)
                for (int i = ccl.Count - 1; i >= 0; i--)
                {
                    AsyncSocketClient cc = (AsyncSocketClient)ccl[i];

                    if (cc == null || cc.socket == null)
                    {
                        ccl.RemoveAt(i);
                        continue;
                    }

                    // lastActiveTime and t both come from DateTimeToUTC, so the difference is in
                    // seconds.
                    if (t - cc.lastActiveTime > 60)
                    {
                        try
                        {
                            cc.close();
                        }
                        catch { }
                        ccl.RemoveAt(i);
                    }
                }
            }
            catch { }
            
            return ccl.Count;
        }
        public ArrayList ccl = new ArrayList();

        public void add(object o)
        {
            lock (ccl)
            {
                ccl.Add(o);
            }
        }

        /// <summary>
        /// Closed clients stay in the list until the next count call removes them.
        /// </summary>
        public void closeall()
        {
            lock (ccl)
            for (int i = 0; i < ccl.Count; i++)
            {
                try
                {
                    AsyncSocketClient client = (AsyncSocketClient)ccl[i];
                    client.close();
                }
                catch { }
            }
        }
    }
}
