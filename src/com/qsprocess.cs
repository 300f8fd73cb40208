/*
 * Runs hidden external programs and reports what they print, their exit and any failures of its
 * own helpers as text through one static OnMessage event. openProcess redirects a child's standard
 * output and error and reads both asynchronously, so the handlers run on threads other than the
 * caller's; each forwarded output line is prefixed with the program's file name without extension.
 * buildconf writes text-substituted copies of template files and records their paths, and delconf
 * later deletes the recorded files. killProcess and checkProcess look up running processes by
 * name. All state is static and shared by every caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;

/*
* qsprocess.cs
* qsprocess类启动隐藏的外部进程，捕获其标准输出和错误输出并以事件的方式将消息上传
*/
namespace bravebex.com
{
    public class qsprocess
    {
        #region 自定义委托和事件


        /// <summary>
        /// 自定义委托，用于capture事件线程将捕获到的进程输出引发事件并上传到UI线程进行显示
        /// </summary>
        /// <param name="EventMessage"></param>
        public delegate void QsControlInfoEventHandler(string EventMessage);

        /// <summary>
        /// 事件捕获外部进程输出
        /// </summary>
        public static event QsControlInfoEventHandler OnMessage { add { onMessage += value; } remove { onMessage -= value; } }

        #endregion

        /// <summary>
        /// Separator appended to each exception report so consecutive reports stand apart in the
        /// output.
        /// </summary>
        private static string rn = "\r\n==============================================================================\r\n";

        /// <summary>
        /// Backing delegate for OnMessage; every sender checks it for null first, so with no
        /// subscriber nothing is raised.
        /// </summary>
        protected static QsControlInfoEventHandler onMessage = null;


        /// <summary>
        /// Paths written by buildconf, in creation order, until delconf deletes them; a path built
        /// twice is recorded twice, and File.Delete does not throw for a file that is already gone.
        /// </summary>
        private static ArrayList createfiles = new ArrayList();

        /// <summary>
        /// build config file from sourcefile, replacing oldstr with newstr
        /// </summary>
        /// <param name="sourcefile"></param>
        /// <param name="destfile"></param>
        /// <param name="oldstr"></param>
        /// <param name="newstr"></param>
        public static void buildconf(string sourcefile, string destfile, string oldstr, string newstr)
        {
            try{
                StreamReader loFile = File.OpenText(sourcefile);
            
                string result = loFile.ReadToEnd();
                loFile.Close();

                // The whole file is held in memory, so every occurrence of oldstr is replaced in
                // one pass.
                result = replacestr(result, oldstr, newstr);

                FileInfo objFile = new FileInfo(destfile);
                StreamWriter loOutStream = objFile.CreateText();
                loOutStream.Write(result);
                loOutStream.Close();

                // The path is recorded only after the write succeeds; a failure anywhere is
                // reported through onMessage if subscribed, never thrown.
                createfiles.Add(destfile);
            }catch(Exception ex){
                if(onMessage != null){
                    onMessage(DateTime.Now.ToString() + "　buildcrmconf Exception...\r\n" +ex.Message + rn);
                }
            }
        }

        private static string replacestr(string str, string oldstr, string newstr)
        {
            try
            {
                string[] s = new string[] { oldstr };
                // Splitting on oldstr and joining with newstr replaces every occurrence: "a=X;b=X"
                // with X→1 splits to ["a=", ";b=", ""] and joins to "a=1;b=1".
                string[] vals = str.Split(s, StringSplitOptions.None);
                return string.Join(newstr, vals);
            }
            catch { 
                // Any exception returns the input unchanged, so buildconf then writes the source
                // text as it was.
                return str; 
            }
        }

        /// <summary>
        /// delete server config by createconf
        /// </summary>
        public static void delconf()
        {
            try
            {
                // If a delete throws, the loop stops before Clear, so every path, including those
                // already deleted, stays recorded for the next call.
                for (int i = 0; i < createfiles.Count; i++)
                {
                    string file = createfiles[i].ToString();
                    File.Delete(file);
                }
                createfiles.Clear();
            }catch(Exception ex){
                if (onMessage != null)
                {
                    onMessage(DateTime.Now.ToString() + "　delcrmconf Exception...\r\n" + ex.Message + rn);
                }
            }
        }

        /// <summary>
        /// 打开外部进程
        /// </summary>
        /// <param name="filename">外部进程名称</param>
        /// <param name="arguments">外部进程启动参数，如果为空""</param>
        /// <param name="WorkingDirectory">外部进程工作目录，如果为空""</param>
        public static void openProcess(string filename, string arguments, string WorkingDirectory)
        {

            try
            {

                ProcessStartInfo pSI = new ProcessStartInfo();
                pSI.FileName = filename;

                // Empty arguments or working directory leave the ProcessStartInfo defaults; a null
                // string throws here and is reported through onMessage.
                if (arguments.Length > 0) pSI.Arguments = arguments;

                pSI.RedirectStandardInput = false;
                pSI.RedirectStandardOutput = true;
                pSI.RedirectStandardError = true;
                pSI.CreateNoWindow = true;

                if (WorkingDirectory.Length > 0) pSI.WorkingDirectory = WorkingDirectory;

                pSI.WindowStyle = ProcessWindowStyle.Hidden;

                // UseShellExecute must be false for the output and error redirection set above to
                // work.
                pSI.UseShellExecute = false;

                Process process = new Process();
                process.StartInfo = pSI;
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                // Exited only fires when EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);


                process.Start();
                // Asynchronous line reading can start only after Start; from then on each line
                // arrives through the DataReceived handlers.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

            }
            catch (Exception ex)
            {
                if (onMessage != null)
                {
                    // Start failures, such as a missing executable, are reported as the full
                    // exception text rather than thrown.
                    onMessage(ex.ToString());
                }
            }
        }


        static void process_Exited(object sender, EventArgs e)
        {
            Process p = (Process)sender;
            if (onMessage != null)
            {
                // e is a plain EventArgs here, so its ToString adds the type name to the message.
                onMessage(Path.GetFileNameWithoutExtension(p.StartInfo.FileName) + "\t终止程序" + e.ToString());
            }
        }

        static void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Process p = (Process)sender;
            // Null Data marks the end of the stream and empty lines are skipped, so only non-empty
            // error lines are forwarded.
            if ((e.Data != null) && (e.Data.Length > 0) && (onMessage != null))
            {
                onMessage(Path.GetFileNameWithoutExtension(p.StartInfo.FileName) + "\tERR:" + e.Data);
            }
        }

        /// <summary>
        /// 捕获外部进程的输出事件然后将事件交给UI线程进行处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Process p = (Process)sender;
            if (onMessage != null)
            {
                // Unlike the error handler, blank lines and the final null are forwarded too, as
                // the program name followed by a tab.
                onMessage(Path.GetFileNameWithoutExtension(p.StartInfo.FileName) + "\t" + e.Data);
            }
        }

        public static void killProcess(string processName)
        {
            try
            {
                foreach (Process item in Process.GetProcessesByName(processName))
                {
                    // CloseMainWindow only asks a process with a main window to close and returns
                    // false when there is none; such processes are killed at once.
                    if (!item.CloseMainWindow())
                    {
                        item.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                if (onMessage != null)
                {
                    onMessage(DateTime.Now.ToString() + "　killProcess Exception...\r\n" + e.Message + rn);
                }
            }
        }

        public static bool checkProcess(string processName)
        {
            try
            {

                Process[] p = Process.GetProcessesByName(processName);
                // True if at least one process with that name, given without the .exe extension,
                // is running.
                if (p.Length > 0) return true;

                return false;
            }
            catch(Exception e)
            {
                if(onMessage != null)
                {
                    onMessage(DateTime.Now.ToString() + "　checkProcess Exception...\r\n" + e.Message + rn);
                }
                // A lookup failure is reported and treated as not running.
                return false;
            }
        }
    }
}
