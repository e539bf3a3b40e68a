using System;
using System.IO;

namespace EWShelpers
{
    public static class ClassLog
    {

        /// <summary>
        /// Пишет в файл EWShelpers.log в папке запуска приложения
        /// </summary>
        /// <param name="text">Текст лога</param>
        public static void Write(string text)
        {
            try
            {
                string DestFileName = Path.Combine( System.Windows.Forms.Application.StartupPath, "EWShelpers.log" );
                // Each entry is appended to the log. Any failure to write is swallowed so that
                // logging never throws back into the caller.
                File.AppendAllText( DestFileName, $"{DateTime.Now} : { text }" + Environment.NewLine, System.Text.Encoding.UTF8 );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Пишет в файл EWShelpers.log в папке запуска приложения
        /// </summary>
        /// <param name="ex">Exception</param>
        public static void Write(Exception ex)
        {
            Write(ex.ToString());
        }

    }
}
