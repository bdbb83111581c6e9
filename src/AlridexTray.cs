/*
 * Runs a tray program: the constructor reads the JSON settings, starts a WatcherFolder per
 * configured client and one WatcherSender, and shows a tray icon whose menu reports status or
 * exits. The settings file is shared state: GetAppConfig and UpdateAppConfig take one lock, and
 * UpdateAppConfig holds it from read to rewrite. GetStatus rereads the file on each call, and Sair
 * disposes everything and ends the message loop.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TELDAFEN.Notas.Watcher
{
    /// <summary>
    /// Holds the settings (a JSON file beside the program), starts one WatcherFolder per client and
    /// the WatcherSender, and shows the tray icon with the status and exit items.
    /// </summary>
    public class AlridexTray : ApplicationContext
    {
        /// <summary>
        /// Not readonly: the tests repoint this and AppConfigPath before building an AlridexTray.
        /// Each client's files are staged in a subfolder named by its CNPJ.
        /// </summary>
        public static string AppTempPath = Path.Combine(Path.GetTempPath(), "TELDAFEN.Notas.Watcher");
        public static string AppConfigPath = AppDomain.CurrentDomain.BaseDirectory + "AlridexTray.json";
        private static readonly object lockConfig = new object();

        public List<WatcherFolder> listWatchers = new List<WatcherFolder>();
        public WatcherSender watcherSender;
        public NotifyIcon trayIcon;

        [STAThread]
        public static void Main()
        {
            // Blocks in the message loop until Sair calls ExitThread.
            Application.Run(new AlridexTray());
        }

        public AlridexTray()
        {
            // Clients are read only here, so ones added to the file later get no watcher until
            // restart. A missing file still gives a sender and an icon.
            AppConfiguration cfg = GetAppConfig();
            if (cfg != null && cfg.listItensCfg != null)
            {
                foreach (AppConfiguration.ItemCfgFolder itemCfg in cfg.listItensCfg)
                {
                    listWatchers.Add(new WatcherFolder(itemCfg.cnpjCliente, itemCfg.folderPath));
                }
            }
            watcherSender = new WatcherSender();

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "Notas Watcher";
            trayIcon.ContextMenuStrip = new ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Status", null, (s, e) => MessageBox.Show(GetStatus(), "Notas Watcher"));
            trayIcon.ContextMenuStrip.Items.Add("Sair", null, (s, e) => Sair());
            trayIcon.Visible = true;
        }

        public string GetStatus()
        {
            StringBuilder status = new StringBuilder();
            // The next run is the last run plus the interval in milliseconds; with the tests' 5
            // minutes, a last run at 10:00:00 shows 10:05:00.
            status.AppendLine("Última execução: " + watcherSender.lastExecution.ToString("dd/MM/yyyy HH:mm:ss"));
            status.AppendLine("Próxima execução: " + watcherSender.lastExecution.AddMilliseconds(watcherSender.GetInterval()).ToString("dd/MM/yyyy HH:mm:ss"));

            AppConfiguration cfg = GetAppConfig();
            if (cfg == null || cfg.listItensCfg == null || cfg.listItensCfg.Count == 0)
            {
                status.AppendLine("Nenhum cliente configurado.");
            }
            else
            {
                foreach (AppConfiguration.ItemCfgFolder itemCfg in cfg.listItensCfg)
                {
                    status.AppendLine();
                    status.AppendLine("CNPJ: " + itemCfg.cnpjCliente + " - Pasta: " + itemCfg.folderPath);
                    // Shows a dash until UpdateAppConfig first stamps the entry.
                    status.AppendLine("Último envio: " + (itemCfg.dtUltimoEnvio.HasValue ? itemCfg.dtUltimoEnvio.Value.ToString("dd/MM/yyyy HH:mm:ss") : "-")
                        + " - Arquivos: " + itemCfg.qtdArquivos + " - Status: " + itemCfg.statusEnvio);
                }
            }
            return status.ToString();
        }

        public void Sair()
        {
            foreach (WatcherFolder watcher in listWatchers)
            {
                watcher.Dispose();
            }
            watcherSender.Dispose();
            trayIcon.Visible = false;
            ExitThread();
        }

        /// <summary>
        /// Reads the settings file; null when there is none.
        /// </summary>
        public static AppConfiguration GetAppConfig()
        {
            lock (lockConfig)
            {
                if (!File.Exists(AppConfigPath))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<AppConfiguration>(File.ReadAllText(AppConfigPath));
            }
        }

        /// <summary>
        /// Records the time, the file count and the status text of a pass on the client's entry
        /// and saves the settings file.
        /// </summary>
        public static void UpdateAppConfig(AppConfiguration.ItemCfgFolder itemCfg, int qtdArquivos, string statusEnvio)
        {
            lock (lockConfig)
            {
                // The nested lock is reentrant. The file must already exist with a client list.
                AppConfiguration cfg = GetAppConfig();
                // Matches by CNPJ, not by reference, so the passed itemCfg is left unchanged and
                // every entry with that CNPJ gets the same values.
                foreach (AppConfiguration.ItemCfgFolder item in cfg.listItensCfg.Where(p => p.cnpjCliente == itemCfg.cnpjCliente))
                {
                    item.dtUltimoEnvio = DateTime.Now;
                    item.qtdArquivos = qtdArquivos;
                    item.statusEnvio = statusEnvio;
                }
                // Writes back the whole configuration, so the other clients' fields survive.
                File.WriteAllText(AppConfigPath, JsonConvert.SerializeObject(cfg, Formatting.Indented));
            }
        }

        /// <summary>
        /// Newtonsoft maps the public fields by name; a key absent from the file keeps the
        /// initializer's value.
        /// </summary>
        public class AppConfiguration
        {
            public string urlEnvio = "https://api.docs-portal.example/documentofiscal/enviarxml/";
            public List<ItemCfgFolder> listItensCfg = new List<ItemCfgFolder>();

            /// <summary>
            /// cnpjCliente keys the entry for UpdateAppConfig. The last three fields hold the
            /// outcome of the latest pass, which GetStatus shows.
            /// </summary>
            public class ItemCfgFolder
            {
                public string cnpjCliente;
                public string apiKey;
                public string folderPath;
                public DateTime? dtUltimoEnvio;
                public int qtdArquivos;
                public string statusEnvio;
            }
        }
    }
}
