/*
 * Every five minutes, posts staged XML files for each configured client to the configured upload
 * URL and deletes them once sent. The timer handler stops the timer and reads the app
 * configuration. For each folder entry it reads up to 200 of the newest unlocked files from that
 * client's staging folder into a map of path to content. SendFiles posts them as one JSON body
 * with the entry's API key as a bearer token, and reports the count or the error text through
 * AlridexTray.UpdateAppConfig. The finally block restarts the timer and stamps lastExecution, so
 * runs do not overlap and a failed run still schedules the next.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;

namespace TELDAFEN.Notas.Watcher
{
    public class WatcherSender
    {
        private Timer timerToSend;
        private Log log = new Log();

        public DateTime lastExecution { get; set; }

        public WatcherSender()
        {
            timerToSend = new Timer();
            // 5 × 60000 ms = 300000 ms.
            timerToSend.Interval = 5 * 60000; //5 minutos
            timerToSend.Enabled = true;
            timerToSend.Elapsed += timerToSend_Elapsed;
            timerToSend.Start();

            lastExecution = DateTime.Now;
        }

        public double GetInterval()
        {
            return timerToSend.Interval;
        }

        private void timerToSend_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Elapsed fires on a thread-pool thread; stopping first keeps a slow run from
                // being entered again by the next tick.
                timerToSend.Stop();

                AlridexTray.AppConfiguration cfg = AlridexTray.GetAppConfig();
                if (cfg != null && cfg.listItensCfg != null)
                {
                    foreach (AlridexTray.AppConfiguration.ItemCfgFolder itemCfg in cfg.listItensCfg)
                    {
                        // If the staging folder is missing, GetFiles throws and the run ends for
                        // all remaining entries; the finally block still restarts the timer.
                        DirectoryInfo dirPath = new DirectoryInfo(Path.Combine(AlridexTray.AppTempPath, itemCfg.cnpjCliente));

                        Dictionary<string, string> listXMLs = new Dictionary<string, string>();
                        bool flForceDelete = false;
                        // Only the 200 most recently created files go into one request; older
                        // files wait for later runs.
                        foreach (FileInfo file in dirPath.GetFiles().OrderByDescending(p => p.CreationTime).Take(200).ToArray())
                        {
                            if (!IsFileLocked(file))
                            {
                                listXMLs.Add(file.FullName, File.ReadAllText(file.FullName));
                                // One file over a day old marks the whole batch for deletion even
                                // if the post fails. For example, a file created at 10:00
                                // yesterday and read at 10:05 today sets the flag.
                                if (file.CreationTime.AddDays(1) < DateTime.Now)
                                {
                                    flForceDelete = true;
                                }
                            }
                        }

                        SendFiles(itemCfg, listXMLs, flForceDelete);
                    }
                }
            }
            finally
            {
                timerToSend.Start();
                lastExecution = DateTime.Now;
            }
        }

        private void SendFiles(AlridexTray.AppConfiguration.ItemCfgFolder itemCfg, Dictionary<string, string> listXMLs, bool flForceDelete)
        {
            // With nothing to send, no request is made and the configuration is not updated.
            if (listXMLs.Count > 0)
            {
                PostSendFiles sendFile = new PostSendFiles()
                {
                    cnpjCliente = itemCfg.cnpjCliente,
                    xmls = listXMLs.Select(p => p.Value).ToArray()
                };

                bool flFilesSended = false;
                try
                {
                    string json = JsonConvert.SerializeObject(sendFile);

                    // The URL comes from a fresh configuration read, not from the cfg passed to
                    // the loop.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(AlridexTray.GetAppConfig().urlEnvio);

                    httpWebRequest.Accept = "application/json";
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {itemCfg.apiKey}");

                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(json);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    using (StreamReader streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
                    {
                        streamReader.ReadToEnd();
                    }

                    // Reached only after the response was read. HttpWebRequest throws WebException
                    // for error status codes before this line.
                    flFilesSended = true;

                    AlridexTray.UpdateAppConfig(itemCfg, sendFile.xmls.Length, "OK");
                }
                catch (WebException webError) when (webError.Response != null)
                {
                    using (Stream stream = webError.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string TextoResposta = reader.ReadToEnd();
                            log.AddLog(TextoResposta);
                            if (TextoResposta.Length > 100) {
                                // For example, a 250-character body is stored as its first 100
                                // characters.
                                TextoResposta = TextoResposta.Substring(0, 100);
                            }
                            AlridexTray.UpdateAppConfig(itemCfg, 0, TextoResposta);
                        }
                    }
                }
                catch (Exception error)
                {
                    string TextoResposta = error.Message;
                    log.AddLog(error.Message);
                    if (TextoResposta.Length > 100)
                    {
                        TextoResposta = TextoResposta.Substring(0, 100);
                    }
                    AlridexTray.UpdateAppConfig(itemCfg, 0, TextoResposta);
                }

                if (flFilesSended || flForceDelete)
                {
                    // Deletion runs outside the try, so a delete that throws escapes SendFiles and
                    // ends the run for later entries.
                    foreach (KeyValuePair<string, string> file in listXMLs)
                    {
                        File.Delete(file.Key);
                    }
                }
            }
        }

        public void Dispose()
        {
            timerToSend.Dispose();
        }

        public bool IsFileLocked(FileInfo file)
        {
            try
            {
                // A file deleted after listing throws FileNotFoundException, an IOException, so it
                // is treated as locked and skipped.
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Request body, serialized with the property names as written, for example
    /// {"cnpjCliente":"…","xmls":["…"]}.
    /// </summary>
    public class PostSendFiles
    {
        public string cnpjCliente { get; set; }

        public string[] xmls { get; set; }
    }
}
