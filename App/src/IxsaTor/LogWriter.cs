/*
 * Appends timestamped messages to weekly text files in one folder, with a separate file series per
 * prefix. The three public methods each choose a prefix and share LogWeekWrite, which opens the
 * file on every call and discards any failure.
 */
using System;
using System.IO;

namespace IxsaTor
{
    public class LogWriter
    {
        private string m_logFolder = string.Empty;
        public LogWriter(string logFolder)
        {
            m_logFolder = logFolder;
        }
        public void LogWrite(string logMessage)
        {
            LogWeekWrite("IxsaTor", logMessage);
        }
        public void LogUpdateWrite(string logMessage)
        {
            LogWeekWrite("Update", logMessage);
        }
        public void LogSpeedTestWrite(string logMessage)
        {
            LogWeekWrite("SpeedTest", logMessage);
        }
        private void LogWeekWrite(string filePrefix, string logMessage)
        {
            try
            {
                // Integer division puts days 1–6 in week 0 and days 7–13 in week 1, so the weeks
                // do not line up with calendar weeks.
                int weekOfYear = DateTime.Now.DayOfYear / 7;
                int year = DateTime.Now.Year;

                // For prefix Update in week 3, the file name is Update, then the year, then
                // _3.txt; AppendText creates the file if it is absent.
                using (StreamWriter w = File.AppendText(m_logFolder + "\\" + String.Format("{0}{1}_{2}.txt", filePrefix, year, weekOfYear)))
                {
                    Log(logMessage, w);
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.WriteLine("{0}: {1}", DateTime.Now.ToString(), logMessage);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
