namespace DBEnginSys
{
    using System;
    using System.IO;
    using System.Text;

    public class Common
    {
        /// <summary>
        /// Appends one timestamped line to ServiceLog.txt in the application's base folder.
        /// </summary>
        public static void WriteServieLog(string msg)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLog.txt");
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + "\r\n", Encoding.UTF8);
        }
    }
}
