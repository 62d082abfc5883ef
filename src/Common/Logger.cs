/*
 * Process-wide logger that writes timestamped lines to a log file under the user's local
 * application data folder. The Instance getter creates the single Logger lazily. The file is
 * opened by Init, which WriteToFile calls whenever no writer is open, so the first log call opens
 * the file and a failed open is retried on the next call. Each line is written and flushed under a
 * lock on the instance. I/O errors are swallowed, so logging does not throw to its callers.
 */
using System;
using System.IO;

namespace BelsaNex.Common
{
    public class Logger : IDisposable
    {
        enum LogLevel
        {
            DEBUG = 0,
            INFO,
            WARN,
            ERROR
        }
        static Logger mInst;
        const string LOG_FILE_NAME = "fileshare.log";
        /// <summary>
        /// 3 * 1024 * 1024 = 3,145,728 bytes. The limit is checked only when Init runs, so the file
        /// can grow past it during a run.
        /// </summary>
        const int FILE_SIZE_LIMIT = 3 * 1024 * 1024; //3M
        System.Diagnostics.TextWriterTraceListener mWriter;

        public static Logger Instance
        {
            get
            {
                if (mInst == null)
                {
                    mInst = new Logger();
                }
                return mInst;
            }
        }
        Logger()
        {
        }
        public void Init()
        {
            // Log size: 3M
            try
            {
                // SpecialFolderOption.Create makes the special folder if it does not exist yet;
                // the log subfolder is then created below it.
                String path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
               System.Environment.SpecialFolderOption.Create);
                path += "\\MateTrans\\Log";
                Directory.CreateDirectory(path);
                path += "\\" + LOG_FILE_NAME;
                // A file at or over the limit is deleted so the listener starts a new one; a
                // smaller file is kept.
                if (File.Exists(path))
                {
                    FileInfo file = new FileInfo(path);
                    if (file.Length >= FILE_SIZE_LIMIT)
                    {
                        file.Delete();
                    }
                }
                mWriter = new System.Diagnostics.TextWriterTraceListener(path, "MTP_LOG");
                // Init is normally reached from inside WriteToFile's lock. This call re-enters
                // that lock on the same thread, which Monitor allows, and finds mWriter already
                // set, so the start marker is the first line written.
                Info("Log:Init", "----FileShare Log Start");
            }
            catch (Exception e)
            {
                // Any failure leaves mWriter null, so WriteToFile skips the line and tries Init
                // again on the next call.
                mWriter = null;
            }
        }
        private void WriteToFile(LogLevel level, string line)
        {
            try
            {
                // The lock keeps the null check, Init and the write together, so concurrent log
                // calls neither open the file twice nor interleave lines.
                lock (this)
                {
                    if (mWriter == null)
                    {
                        Init();
                    }
                    if (mWriter != null)
                    {
                        mWriter.WriteLine(line);
                        // Flushed after every line so nothing written is held back if the process
                        // ends without Dispose.
                        mWriter.Flush();
                    }
                }
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// Formats the line and hands it to WriteToFile, which opens the log on first use.
        /// </summary>
        private void Print(LogLevel level, string tag, string msg)
        {
            string formatDT = "yyyyMMdd HH:mm:ss.fff";

            String timestamp = DateTime.Now.ToString(formatDT);
            // Produces lines such as "[yyyyMMdd HH:mm:ss.fff ERROR] AsyncOperation:Wait :
            // message", with the level printed as its enum name.
            string line = String.Format("[{0} {1}] {2} : {3}", timestamp, level, tag, msg);
            WriteToFile(level, line);
        }
        public void Debug(string tag, string msg)
        {
            Print(LogLevel.DEBUG, tag, msg);
        }
        public void Error(string tag, string msg)
        {
            Print(LogLevel.ERROR, tag, msg);
        }
        public void Info(string tag, string msg)
        {
            Print(LogLevel.INFO, tag, msg);
        }
        public void Warn(string tag, string msg)
        {
            Print(LogLevel.WARN, tag, msg);
        }
        public void Dispose()
        {
            try
            {
                if (mWriter != null)
                {
                    // After Dispose, the next log call reopens the file, because WriteToFile runs
                    // Init whenever mWriter is null.
                    mWriter.Dispose();
                    mWriter = null;
                }
            }
            catch(Exception e)
            {
            }
        }
    }
}
