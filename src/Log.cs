/*
 * Appends error messages to a daily text file in a Log folder under the application's base
 * directory. Each Log instance remembers every message passed to it and writes a given text only
 * once for its lifetime.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace TELDAFEN.Notas.Watcher
{
    public class Log : TextWriter
    {
        public void AddLog(string log)
        {
            // The duplicate check is against the in-memory list, so a message written yesterday is
            // not written again into today's file by the same instance.
            if (!_log.Contains(log))
            {
                string PathLog = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
                // One file per calendar day: yyyyMMdd comes from the local clock, and the stream
                // is opened in append mode, so repeated calls add lines to the same day's file.
                string NameFile = "_Erro-" + DateTime.Now.ToString("yyyyMMdd") + ".txt";

                StreamWriter streamWriter = null;

                try
                {
                    // The message is recorded before the folder and file are opened, so if opening
                    // or writing throws, the exception leaves AddLog and later calls with that
                    // text are skipped.
                    _log.Add(log);

                    // caso pasta nao exista, cria-la
                    if (!Directory.Exists(PathLog))
                    {
                        Directory.CreateDirectory(PathLog);
                    }
                    streamWriter = new StreamWriter(PathLog + NameFile, true);

                    streamWriter.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")+" - "+log);
                }
                finally
                {
                    if (streamWriter != null)
                    {
                        streamWriter.Close();
                        streamWriter.Dispose();
                    }
                    streamWriter = null;
                }
            }
        }

        private List<string> _log = new List<string>();
        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }
    }
}
