// Stand-in for the cloud document service's REST API (the calls of xScan's CloudServiceManager),
// for local runs and tests. It serves the user, rooms, folders and contacts of data.json, keeps
// uploads in <data folder>/storage/<folder id>/ and sent mails and faxes in <data folder>/outbox/.
// Usage: CloudService.exe [prefix, default http://localhost:5080/] [data folder, default next to the exe]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            CloudServiceHost.Start(prefix, Path.Combine(exeFolder, "data.json"), args.Length > 1 ? args[1] : exeFolder);
            Console.WriteLine("Cloud-Dienst läuft unter " + prefix + " (Strg+C beendet ihn).");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class CloudServiceHost
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly string storageFolder, outboxFolder, basePath;
        // Requests are served one after the other on one thread, so the tokens need no lock. They
        // are kept in the data folder, so a log-in outlasts a restart of the service.
        private readonly Dictionary<string, string> roomOfToken = new Dictionary<string, string>();
        private readonly string tokenFile;

        private CloudServiceHost(string prefix, string dataFile, string dataFolder)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            storageFolder = Path.Combine(dataFolder, "storage");
            outboxFolder = Path.Combine(dataFolder, "outbox");
            basePath = new Uri(prefix).AbsolutePath;
            tokenFile = Path.Combine(Directory.CreateDirectory(dataFolder).FullName, "tokens.json");
            if (File.Exists(tokenFile))
                roomOfToken = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(tokenFile));
            listener.Prefixes.Add(prefix);
        }

        public static CloudServiceHost Start(string prefix, string dataFile, string dataFolder)
        {
            var host = new CloudServiceHost(prefix, dataFile, dataFolder);
            host.listener.Start();
            new Thread(host.Serve) { IsBackground = true }.Start();
            return host;
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Reply(context, 500, Error("E_UNKNOWN", ex.Message));
                    }
                    catch (Exception)
                    {
                        // the answer was already sent
                    }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string call = request.HttpMethod + " " + request.Url.AbsolutePath.Substring(basePath.Length).Trim('/').ToLowerInvariant();
            JObject body = null;
            if (request.HttpMethod == "POST" && call != "POST cloud/upload")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = JObject.Parse(reader.ReadToEnd());
            }

            if (call == "POST auth/gettoken")
            {
                JToken user = data["user"];
                if ((string)body["data"]?["username"] == (string)user["username"] && (string)body["data"]?["password"] == (string)user["password"])
                    Reply(context, 200, Success("token", NewToken(data["rooms"][0])));
                else
                    Reply(context, 401, Error("E_INVALID_CREDENTIALS", "Benutzername oder Passwort ist falsch."));
                return;
            }
            if (call == "GET scanclient/download")
            {
                Reply(context, 200, "xScan " + data["latestVersion"] + " (Installationspaket des lokalen Cloud-Dienstes)", "text/plain");
                return;
            }

            string roomId;
            if (!roomOfToken.TryGetValue(request.Headers["X-QUABERIX-TOKEN"] ?? "", out roomId))
            {
                Reply(context, 401, Error("E_INVALID_TOKEN", "Das Token ist ungültig oder abgelaufen."));
                return;
            }
            JToken room = data["rooms"].First(r => (string)r["id"] == roomId);

            switch (call)
            {
                case "POST auth/getexternaltoken":
                    JToken teamRoom = data["rooms"].FirstOrDefault(r => (string)r["id"] == (string)body["data"]?["accountId"]);
                    if (teamRoom == null)
                        Reply(context, 200, Error("E_ACCOUNT_ACCESS_DENIED", "Kein Zugriff auf diesen Raum."));
                    else
                        Reply(context, 200, Success("token", NewToken(teamRoom)));
                    break;
                case "GET customer/getaccountlist":
                    Reply(context, 200, Success("accountList", new JArray(data["rooms"].Select(r => new JObject { ["id"] = r["id"], ["name"] = r["name"] }))));
                    break;
                case "GET cloud/getfolderlist":
                    var folderList = (JArray)room["folderList"].DeepClone();
                    if (!string.Equals(request.QueryString["showArchiveFolders"], "true", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (JToken archive in folderList.Descendants().OfType<JObject>().Where(f => (int?)f["typeId"] == 27).ToList())
                            archive.Remove();
                    }
                    Reply(context, 200, Success("folderList", folderList));
                    break;
                case "GET cloud/getfolderinfo":
                    JToken folder = FindFolder(room["folderList"], request.QueryString["id"]);
                    Reply(context, 200, folder == null ? Error("E_CLOUD_FOLDER_ACCESS_DENIED", "Kein Zugriff auf diesen Ordner.") : Success("folder", folder));
                    break;
                case "POST cloud/upload":
                    Upload(context, room);
                    break;
                case "GET contact2":
                    Reply(context, 200, Success("ContactList", data["contacts"]));
                    break;
                case "GET customer/getcustomerdetails":
                    JObject details = Success("Customer", data["customer"]);
                    details["Email"] = new JObject { ["Address"] = data["email"] };
                    Reply(context, 200, details);
                    break;
                case "GET customer/getprimarycontact":
                    Reply(context, 200, Success("Customer", data["primaryContact"]));
                    break;
                case "GET scanclient/getlatestversion":
                    Reply(context, 200, Success("Version", data["latestVersion"]));
                    break;
                case "POST mailbox/createmessage":
                    Send(context, body, body["data"]?["to"]?.Select(t => (string)t["address"]), body["data"]?["parts"]);
                    break;
                case "POST mailbox/createfaxmessage":
                    Send(context, body, body["receiver"]?.Values<string>(), body["parts"]);
                    break;
                default:
                    Reply(context, 404, Error("E_NOT_FOUND", "Unbekannter Aufruf: " + call));
                    break;
            }
        }

        private void Upload(HttpListenerContext context, JToken room)
        {
            JToken folder = FindFolder(room["folderList"], context.Request.QueryString["folderId"]);
            string fileName = Path.GetFileName(context.Request.QueryString["fileName"] ?? "");
            if (folder == null)
            {
                Reply(context, 403, Error("E_CLOUD_FOLDER_ACCESS_DENIED", "Kein Zugriff auf diesen Ordner."));
                return;
            }
            if ((bool)folder["isReadOnly"])
            {
                Reply(context, 403, Error("E_CLOUD_FOLDER_READ_ONLY", "Der Ordner ist schreibgeschützt."));
                return;
            }
            if (fileName == "")
            {
                Reply(context, 400, Error("E_INVALID_FILE_NAME", "Es wurde kein Dateiname angegeben."));
                return;
            }
            string path = Path.Combine(storageFolder, (string)folder["id"], fileName);
            if (File.Exists(path) && context.Request.QueryString["option"] == "DoNotOverwrite")
            {
                Reply(context, 409, Error("E_FILE_EXISTS", "Eine Datei mit diesem Namen existiert bereits."));
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
                context.Request.InputStream.CopyTo(file);
            Reply(context, 200, new JObject { ["state"] = "SUCCESS" });
        }

        private void Send(HttpListenerContext context, JObject message, IEnumerable<string> receivers, JToken parts)
        {
            if (receivers == null || !receivers.Any(r => !string.IsNullOrWhiteSpace(r)))
            {
                Reply(context, 200, Error("E_NO_RECEIVER", "Es wurde kein Empfänger angegeben."));
                return;
            }
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(outboxFolder);
            foreach (JObject part in parts ?? new JArray())
            {
                File.WriteAllBytes(Path.Combine(outboxFolder, id + "-" + Path.GetFileName((string)part["fileName"] ?? "Anhang.pdf")), Convert.FromBase64String((string)part["content"] ?? ""));
                part.Remove("content");
            }
            File.WriteAllText(Path.Combine(outboxFolder, id + ".json"), message.ToString());
            Reply(context, 200, new JObject { ["state"] = "SUCCESS" });
        }

        private string NewToken(JToken room)
        {
            string token = Guid.NewGuid().ToString("N");
            roomOfToken[token] = (string)room["id"];
            File.WriteAllText(tokenFile, JsonConvert.SerializeObject(roomOfToken));
            return token;
        }

        private static JToken FindFolder(JToken folders, string id)
        {
            return folders?.Children().Select(f => (string)f["id"] == id ? f : FindFolder(f["folder"], id)).FirstOrDefault(f => f != null);
        }

        private static JObject Success(string name, JToken value)
        {
            return new JObject { ["state"] = "SUCCESS", [name] = value };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["state"] = "ERROR", ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = "" } };
        }

        private static void Reply(HttpListenerContext context, int status, JToken json)
        {
            Reply(context, status, json.ToString(), "application/json");
        }

        private static void Reply(HttpListenerContext context, int status, string text, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
