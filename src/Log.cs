/*
 * Labels each message Log, Warn or Error, adds a timestamp, and writes it to the console, to an
 * optional callback, and, when file writing is on, to a log file through the thread pool.
 * StartLogProcess has to run before file writing is switched on, because LogProcess uses the
 * writer that MakeLogFile creates. A shared lock serializes file writes and the switch to a new
 * file once the current one reaches 2 MB.
 */
using System;
using System.Globalization;

using System.IO;
using System.Threading;

namespace NetworkLibrary
{
    public enum eLogLevel { LEVEL_1, LEVEL_2, LEVEL_3, LEVEL_4, LEVEL_5 };

    public static class Log
    {
        /// <summary>
        /// LEVEL_5 is the highest value, so by default every level-filtered message passes. A
        /// setting of LEVEL_2 would drop messages at LEVEL_3 through LEVEL_5.
        /// </summary>
        private static eLogLevel m_level = eLogLevel.LEVEL_5;
        private static Action<string> m_invoke = null;
        private static FileStream m_file;
        private static StreamWriter m_writer;
        private static bool m_bWriteLog = false;
        private static object m_lockObject = new object();

        public static void StartLogProcess()
        {
            MakeLogFile();
            SetWriteLog(true);
        }

        public static void EndLogProcess()
        {
            SaveLogFile();   
        }

        private static void LogProcess(object stateInfo)
        {         
            // Several pool threads can run work items at once, so the lock stops lines from
            // interleaving and keeps each write apart from the file swap; line order still depends
            // on when the pool runs each item.
            lock (m_lockObject)
            {
                string strOutput = (string)stateInfo;

                // 파일에 쓴다.
                m_writer.WriteLine(strOutput);

                // 로그파일의 사이즈가 2MB가 되면 파일을 갈아엎는다.
                if (m_file.Length >= 1024 * 1024 * 2)
                {
                    SaveLogFile();
                    MakeLogFile();
                }
            }
        }

        public static void SetWriteLog(bool bWriteLog)
        {
            m_bWriteLog = bWriteLog;
        }

        private static void MakeLogFile()
        {
            // Colons are replaced because Windows file names cannot contain them; for example, a
            // file started at 14:05:09 gets a name ending in 14_05_09.log.
            string filename = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ".log";
            filename = filename.Replace(':', '_');
            m_file = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            m_writer = new StreamWriter(m_file);
            m_writer.AutoFlush = true;
        }

        private static void SaveLogFile()
        {
            // Closes the file only once it has reached 2 MB, the same threshold LogProcess checks
            // before opening the next file.
            if (m_file != null && m_writer != null && m_file.Length >= 1024 * 1024 * 2)
            {
                m_writer.Flush();
                m_file.Flush();
                m_writer.Close();
                m_file.Close();
            }
        }

        public static void SetInvoke(Action<string> invokeFunc)
        {
            m_invoke = invokeFunc;
        }

        public static void SetLogLevel(eLogLevel level)
        {
            m_level = level;
        }

        public static void PrintLog(string str, eLogLevel level)
        {
            // Lower enum values rank higher, so a message is shown when its level is at or below
            // m_level.
            if(level <= m_level)
                Print(str, 1);
        }

        public static void PrintWarn(string str, eLogLevel level)
        {
            if (level <= m_level)
                Print(str, 2);
        }

        public static void PrintError(string str, eLogLevel level)
        {
            if (level <= m_level)
                Print(str, 3);
        }

        public static void PrintLog(string str)
        {
            Print(str, 1);
        }

        public static void PrintWarn(string str)
        {
            Print(str, 2);
        }

        public static void PrintError(string str)
        {
            Print(str, 3);
        }

        public static void Print(string str, int type)
        {
            string strOutput;
            
            // Type 1 maps to Log, 2 to Warn and 3 to Error, and any other number falls back to
            // Log.
            switch(type)
            {
                case 1:
                    strOutput = "Log";
                    break;
                case 2:
                    strOutput = "Warn";
                    break;
                case 3:
                    strOutput = "Error";
                    break;
                default:
                    strOutput = "Log";
                    break;
            }

            // For example, Print("x", 2) gives Warn, a tab, DateTime.Now formatted in the current
            // culture, then " : x".
            strOutput = string.Format("{0}\t{1} : {2}", strOutput, DateTime.Now, str);

            Console.WriteLine(strOutput);
            
            if (m_invoke != null)
            {
                try
                {
                    // A NullReferenceException from the callback is swallowed so that file output
                    // still goes ahead, but any other exception propagates to the caller.
                    m_invoke(strOutput);
                }
                catch (NullReferenceException)
                {
                    
                }
            }

            // The line is only queued here, so Print returns before the file write actually
            // happens.
            if(m_bWriteLog)
            {
                // 쓰레드풀을 이용해서 비동기적으로 로그파일을 쓴다.
                ThreadPool.QueueUserWorkItem(LogProcess, strOutput);
            }
        }
    }
}
