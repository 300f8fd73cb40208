/*
 * Tests Fun's conversion between DateTime and Unix seconds, and qsprocess's config-file and
 * process helpers. qsprocess reports everything through its static OnMessage event, so each
 * QsprocessTests instance subscribes in its constructor and collects the messages in a list. Tests
 * then poll that list with got and Wait.until. Each instance also works in its own temporary
 * folder, which Dispose deletes after removing the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using bravebex.com;
using Xunit;

namespace bravebex.tests
{
    public class FunTests
    {
        [Fact]
        public void DateTimeToUTC_gives_unix_time_of_now_and_UTCToDateTime_gives_it_back()
        {
            DateTime now = DateTime.Now;
            double t = Fun.DateTimeToUTC(now);
            // Subtracting the 1970-01-01 epoch from the UTC time gives the expected Unix seconds,
            // and Assert.Equal compares them to 3 decimal places.
            double unix = (now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Equal(unix, t, 3);
            // The round trip back from seconds must land within 1 ms of the original local time.
            Assert.Equal(now, Fun.UTCToDateTime(t), TimeSpan.FromMilliseconds(1));
        }
    }

    /// <summary>
    /// OnMessage is static, so every test that reads it lives in this one class.
    /// </summary>
    public class QsprocessTests : IDisposable
    {
        List<string> messages = new List<string>();
        /// <summary>
        /// The 32-hex-digit GUID gives each test instance a folder that no other run shares.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), "qslib-" + Guid.NewGuid().ToString("N"));

        public QsprocessTests()
        {
            Directory.CreateDirectory(dir);
            // The event is static, so the handler must be removed in Dispose. Otherwise it stays
            // attached and keeps filling the list of a finished instance.
            qsprocess.OnMessage += onMessage;
        }

        public void Dispose()
        {
            qsprocess.OnMessage -= onMessage;
            Directory.Delete(dir, true);
        }

        void onMessage(string msg)
        {
            // Messages can be raised from process threads while a test polls got, so the list is
            // locked on both sides.
            lock (messages) messages.Add(msg);
        }

        bool got(Predicate<string> match)
        {
            lock (messages) return messages.Exists(match);
        }

        [Fact]
        public void buildconf_replaces_every_oldstr_and_delconf_deletes_what_it_wrote()
        {
            string src = Path.Combine(dir, "tpl.conf"), dest = Path.Combine(dir, "out.conf");
            // The template holds PORT twice, so the expected output shows every occurrence being
            // replaced, not just the first.
            File.WriteAllText(src, "port=PORT\nurl=http://h:PORT/");
            qsprocess.buildconf(src, dest, "PORT", "8080");
            Assert.Equal("port=8080\nurl=http://h:8080/", File.ReadAllText(dest));

            // delconf takes no path, so it is expected to remember the file buildconf wrote.
            qsprocess.delconf();
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public void buildconf_of_a_missing_source_reports_through_OnMessage()
        {
            qsprocess.buildconf(Path.Combine(dir, "none.conf"), Path.Combine(dir, "out.conf"), "a", "b");
            // A missing source does not throw. The failure is expected as a message containing
            // "Exception", and no output file may appear.
            Assert.True(got(m => m.Contains("Exception")));
            Assert.False(File.Exists(Path.Combine(dir, "out.conf")));
        }

        [Fact]
        public void openProcess_reports_output_errors_and_exit()
        {
            // The expected messages carry the "sh" tag. pwd must print dir, which shows the
            // working folder was applied, and stderr lines must carry ERR:. A message starting
            // with 终止程序 is expected once the process ends.
            qsprocess.openProcess("/bin/sh", "-c \"pwd; echo oops >&2\"", dir);
            Assert.True(Wait.until(() => got(m => m == "sh\t" + dir) && got(m => m == "sh\tERR:oops")
                && got(m => m.StartsWith("sh\t终止程序"))), string.Join("\n", messages));
        }

        [Fact]
        public void openProcess_of_a_program_that_cannot_start_reports_through_OnMessage()
        {
            // Matched by the path, so a late message from another test's process cannot pass it.
            qsprocess.openProcess(Path.Combine(dir, "no-such-program"), "", "");
            // This is asserted without waiting, so a failed start must be reported before
            // openProcess returns.
            Assert.True(got(m => m.Contains(Path.Combine(dir, "no-such-program"))));
        }

        [Fact]
        public void checkProcess_sees_a_running_program_until_killProcess_stops_it()
        {
            string name = "qsl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string prog = Path.Combine(dir, name);
            // The copy of sleep gets a unique name, so checkProcess and killProcess can match this
            // one process by name and no other sleep.
            File.Copy("/bin/sleep", prog);
            qsprocess.openProcess(prog, "30", "");

            Assert.True(Wait.until(() => qsprocess.checkProcess(name)), string.Join("\n", messages));
            qsprocess.killProcess(name);
            Assert.True(Wait.until(() => !qsprocess.checkProcess(name)));
        }
    }
}
