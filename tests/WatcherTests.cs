/*
 * xUnit tests for the tray, folder watcher, sender and log, reaching private handlers by
 * reflection. xUnit makes a new instance per test, so each test gets its own temporary folder, and
 * the constructor repoints the program's static staging and settings paths into it before anything
 * reads them. The send test runs PortalStub on a free loopback port and triggers a sender pass
 * directly.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TELDAFEN.Notas.Watcher.Stubs;
using Xunit;
using ItemCfgFolder = TELDAFEN.Notas.Watcher.AlridexTray.AppConfiguration.ItemCfgFolder;

namespace TELDAFEN.Notas.Watcher.Tests
{
    public class WatcherTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "watcher-tests-" + Guid.NewGuid().ToString("N"));

        public WatcherTests()
        {
            // Must run before any AlridexTray or WatcherFolder is built. The tests then write into
            // staging/<cnpj> without creating it, relying on the watcher having done so.
            AlridexTray.AppTempPath = Path.Combine(dir, "staging");
            AlridexTray.AppConfigPath = Path.Combine(Directory.CreateDirectory(dir).FullName, "AlridexTray.json");
        }

        private ItemCfgFolder Client(string cnpj, string apiKey)
        {
            // Creates clients/<cnpj>/sub and returns clients/<cnpj>, so the watched folder has a
            // subfolder from the start.
            string folder = Directory.CreateDirectory(Path.Combine(dir, "clients", cnpj, "sub")).Parent.FullName;
            return new ItemCfgFolder { cnpjCliente = cnpj, apiKey = apiKey, folderPath = folder };
        }

        private void SaveConfig(string urlEnvio, params ItemCfgFolder[] clients)
        {
            var cfg = new AlridexTray.AppConfiguration { urlEnvio = urlEnvio, listItensCfg = clients.ToList() };
            File.WriteAllText(AlridexTray.AppConfigPath, JsonConvert.SerializeObject(cfg));
        }

        private string[] Staged(string cnpj)
        {
            return Directory.GetFiles(Path.Combine(AlridexTray.AppTempPath, cnpj)).Select(Path.GetFileName).ToArray();
        }

        // Files are written beside the folder and moved in whole: Linux has no exclusive lock for
        // WaitForFile to wait on while a writer is still filling the file.
        private void Drop(string path, int size)
        {
            // There is one scratch name, so drops must not overlap; Move throws if the target
            // exists.
            File.WriteAllBytes(Path.Combine(dir, "part"), new byte[size]);
            File.Move(Path.Combine(dir, "part"), path);
        }

        [Fact]
        public void StartStagesClientXmlsUpTo1MiBAndExitStopsEverything()
        {
            ItemCfgFolder client = Client("11111111000111", "k");
            SaveConfig(null, client);
            AlridexTray tray = new AlridexTray();
            bool ended = false;
            tray.ThreadExit += (s, e) => ended = true;

            // Only sub/nota.xml should be staged, under its bare name: nota.txt is not .xml, and
            // grande.xml is 1048577 bytes, one over 1 MiB.
            Drop(Path.Combine(client.folderPath, "sub", "nota.xml"), 10);
            Drop(Path.Combine(client.folderPath, "nota.txt"), 10);
            Drop(Path.Combine(client.folderPath, "grande.xml"), 1048577);
            Thread.Sleep(1500);
            Assert.Equal(new[] { "nota.xml" }, Staged(client.cnpjCliente));

            // Item 1 is Sair; a file dropped afterwards must not be staged.
            tray.trayIcon.ContextMenuStrip.Items[1].PerformClick();
            Drop(Path.Combine(client.folderPath, "depois.xml"), 10);
            Thread.Sleep(1000);
            Assert.Equal(new[] { "nota.xml" }, Staged(client.cnpjCliente));
            Assert.False(tray.trayIcon.Visible);
            Assert.True(ended);
        }

        [Fact]
        public void StatusShowsPassesAndEachClientOrThatNoneIsConfigured()
        {
            // With no clients, no watchers are started.
            SaveConfig(null);
            AlridexTray tray = new AlridexTray();
            Assert.Contains("Nenhum cliente configurado.", tray.GetStatus());

            ItemCfgFolder client = Client("22222222000122", "k");
            // Written after the tray was built; GetStatus rereads the file, so the client still
            // appears.
            SaveConfig(null, client);
            AlridexTray.UpdateAppConfig(client, 3, "OK");
            string status = tray.GetStatus();
            // Expects an interval of 300000 ms, 5 minutes after the last run.
            Assert.Contains(tray.watcherSender.lastExecution.AddMinutes(5).ToString("dd/MM/yyyy HH:mm:ss"), status);
            Assert.Contains("CNPJ: 22222222000122 - Pasta: " + client.folderPath, status);
            Assert.Contains("Arquivos: 3 - Status: OK", status);
            tray.Sair();
        }

        [Fact]
        public void LogWritesEachMessageOncePerInstance()
        {
            string message = Guid.NewGuid().ToString();
            Log log = new Log();
            // One instance writes a repeated message once, and a fresh one writes it again, giving
            // two lines. The GUID keeps other runs' lines in today's file out of the count.
            log.AddLog(message);
            log.AddLog(message);
            new Log().AddLog(message);
            Assert.Equal(2, File.ReadAllLines(LogFile()).Count(p => p.EndsWith(" - " + message)));
        }

        private static string LogFile()
        {
            return AppDomain.CurrentDomain.BaseDirectory + @"Log\" + "_Erro-" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
        }

        [Fact]
        public async Task AFileGoneOrInUseIsSkippedNotFatal()
        {
            ItemCfgFolder client = Client("33333333000133", "k");
            WatcherFolder watcher = new WatcherFolder(client.cnpjCliente, client.folderPath);
            FileInfo file = new FileInfo(Path.Combine(dir, "gone.xml"));
            File.WriteAllText(file.FullName, "<a/>");
            Assert.True(file.Exists);
            File.Delete(file.FullName);
            // A file deleted before WaitForFile checks it yields false, not an exception.
            Assert.False(await watcher.WaitForFile(file));

            // A name arriving again while a pass holds its staged copy can't be copied over it. An
            // exception leaving the handler would end the program, and here reaches Failed instead.
            string staged = Path.Combine(AlridexTray.AppTempPath, client.cnpjCliente, "nota.xml");
            File.WriteAllText(staged, "<a/>");
            File.WriteAllText(Path.Combine(dir, "nota.xml"), "<b/>");
            Failed failed = new Failed();
            SynchronizationContext previous = SynchronizationContext.Current;
            // Made current before the invoke so the handler captures it: an async void method
            // posts any exception that escapes it to the captured context.
            SynchronizationContext.SetSynchronizationContext(failed);
            // FileShare.None holds the staged copy while the handler tries to copy the new
            // nota.xml over it.
            using (File.Open(staged, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                typeof(WatcherFolder).GetMethod("OnCreatedAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(watcher, new object[] { null, new FileSystemEventArgs(WatcherChangeTypes.Created, dir, "nota.xml") });
            }
            SynchronizationContext.SetSynchronizationContext(previous);
            Assert.Null(failed.error);
            watcher.Dispose();
        }

        /// <summary>
        /// Runs each posted callback at once and keeps the last exception it throws.
        /// </summary>
        private class Failed : SynchronizationContext
        {
            public Exception error;

            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); } catch (Exception e) { error = e; }
            }
        }

        [Fact]
        public void SendPostsEachClientsStagedXmlsAndRecordsTheOutcome()
        {
            // Port 0 lets the OS pick a free port, which is released at once for the stub to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string portal = Path.Combine(dir, "portal");
            // A background thread, so the endless stub loop cannot keep the process alive. The
            // stub expects key outra for the second CNPJ, but that client is configured with
            // errada.
            new Thread(() => PortalStub.Main(new[] { "http://127.0.0.1:" + port + "/", portal, "44444444000144=boa", "55555555000155=outra" })) { IsBackground = true }.Start();

            ItemCfgFolder good = Client("44444444000144", "boa"), wrong = Client("55555555000155", "errada");
            SaveConfig("http://127.0.0.1:" + port + "/documentofiscal/enviarxml/", good, wrong);
            AlridexTray tray = new AlridexTray();
            string rejected = Path.Combine(AlridexTray.AppTempPath, wrong.cnpjCliente, "c.xml");
            File.WriteAllText(Path.Combine(AlridexTray.AppTempPath, good.cnpjCliente, "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(AlridexTray.AppTempPath, good.cnpjCliente, "b.xml"), "<b/>");
            File.WriteAllText(rejected, "<c/>");
            MethodInfo pass = typeof(WatcherSender).GetMethod("timerToSend_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            // Up to 50 tries of 100 ms, about 5 seconds, for the stub to start accepting.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(100); }
            }
            // Runs one pass now, with null arguments, instead of waiting for the timer.
            pass.Invoke(tray.watcherSender, new object[] { null, null });

            AlridexTray.AppConfiguration cfg = AlridexTray.GetAppConfig();
            // The stub names files by GUID, so contents are compared sorted.
            Assert.Equal(new[] { "<a/>", "<b/>" }, Directory.GetFiles(Path.Combine(portal, good.cnpjCliente)).Select(File.ReadAllText).OrderBy(p => p));
            Assert.Equal("OK", cfg.listItensCfg[0].statusEnvio);
            Assert.Equal(2, cfg.listItensCfg[0].qtdArquivos);
            Assert.Empty(Staged(good.cnpjCliente));
            // The refused client's status is the portal's raw JSON reply and its count is 0, and
            // its file stays staged; the log gets the same text.
            Assert.Equal("{\"mensagem\":\"API key invalida para o CNPJ 55555555000155\"}", cfg.listItensCfg[1].statusEnvio);
            Assert.Equal(0, cfg.listItensCfg[1].qtdArquivos);
            Assert.Equal(new[] { "c.xml" }, Staged(wrong.cnpjCliente));
            Assert.Contains(cfg.listItensCfg[1].statusEnvio, File.ReadAllText(LogFile()));

            // Mono on Linux reads a file's creation time as the older of its change and write times.
            File.SetLastWriteTime(rejected, DateTime.Now.AddDays(-2));
            // Now two days old, the refused file is dropped from staging.
            pass.Invoke(tray.watcherSender, new object[] { null, null });
            Assert.Empty(Staged(wrong.cnpjCliente));
            tray.Sair();
        }
    }
}
