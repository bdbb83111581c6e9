// Stand-in for the documents portal's upload endpoint (documentofiscal/enviarxml/), so that the
// program can send on this machine. It is not the portal: it checks each client's API key and
// stores the posted XMLs in a folder.
// Usage: mono PortalStub.exe http://127.0.0.1:8765/ <folder> <cnpj>=<apiKey> ...
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace TELDAFEN.Notas.Watcher.Stubs
{
    public static class PortalStub
    {
        public static void Main(string[] args)
        {
            var apiKeys = args.Skip(2).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0].TrimEnd('/') + "/documentofiscal/enviarxml/");
            listener.Start();
            Console.WriteLine("Portal stub listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 400;
                string mensagem = "Corpo invalido: esperado cnpjCliente e xmls";
                try
                {
                    JObject body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    string cnpj = (string)body["cnpjCliente"];
                    JArray xmls = body["xmls"] as JArray;
                    if (cnpj != null && xmls != null)
                    {
                        string apiKey;
                        if (!apiKeys.TryGetValue(cnpj, out apiKey) || context.Request.Headers["Authorization"] != "Bearer " + apiKey)
                        {
                            status = 401;
                            mensagem = "API key invalida para o CNPJ " + cnpj;
                        }
                        else
                        {
                            string folder = Directory.CreateDirectory(Path.Combine(args[1], cnpj)).FullName;
                            foreach (JToken xml in xmls)
                            {
                                File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".xml"), (string)xml);
                            }
                            status = 200;
                            mensagem = xmls.Count + " XML(s) armazenado(s)";
                        }
                    }
                }
                catch (JsonException)
                {
                }
                byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { mensagem }));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
                Console.WriteLine(status + " " + mensagem);
            }
        }
    }
}
