// Stand-in for the servers the code names (update feed, analytics, the online asset store with its sign-in, and the licence answers, which always refuse): one HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    static class Program
    {
        // Every sign-in is an unpaid account: an empty wallet, no subscription, no trial.
        const int WalletPoints = 0;
        const int AccessResolution = 2048;

        static string dataFolder;
        static readonly Dictionary<string, JObject> assets = new Dictionary<string, JObject>();
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        static readonly Dictionary<string, Dictionary<string, int>> acquired = new Dictionary<string, Dictionary<string, int>>();

        static int Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SERVER_PORT");
            dataFolder = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SERVER_DATA");
            if (string.IsNullOrEmpty(port))
            {
                port = "8765";
            }
            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerData");
            }
            LoadAssets();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Server on http://127.0.0.1:" + port + "/, data in " + dataFolder + ", " + assets.Count + " assets");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    Error(context, 500, e.Message);
                }
            }
        }

        // Each data/assets/<id>.json is a store record; its maps are the files in data/assets/<id>/ but its preview,
        // each of the type that ends its name (rkmsy01_2K_Normal.png: normal).
        static void LoadAssets()
        {
            string folder = Path.Combine(dataFolder, "assets");
            foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                JObject record = JObject.Parse(File.ReadAllText(path));
                string id = record["id"].ToString();
                assets[id] = record;
                record["maps"] = new JArray(Files(id).Where(f => Path.GetFileName(f) != (string)record["preview"]).Select(MapType));
            }
        }

        static string[] Files(string id)
        {
            string files = Path.Combine(dataFolder, "assets", id);
            return Directory.Exists(files) ? Directory.GetFiles(files) : new string[0];
        }

        static string MapType(string file)
        {
            return Path.GetFileNameWithoutExtension(file).Split('_').Last().ToLowerInvariant();
        }

        // The asset's zip: a library JSON made from the record, its preview and the maps named (all when none is).
        static byte[] Zip(string id, string[] maps)
        {
            JObject record = assets[id];
            var library = new JObject
            {
                { "id", id }, { "name", record["name"] }, { "averageColor", record["averageColor"] }, { "tags", record["tags"] },
                { "categories", new JArray(record["type"], record["category"], record["subCategory"]) },
            };
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(id + ".json").Open()))
                    {
                        writer.Write(library.ToString());
                    }
                    foreach (string file in Files(id).Where(f => maps.Length == 0 || maps.Contains(MapType(f)) || Path.GetFileName(f) == (string)record["preview"]))
                    {
                        using (Stream entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                        {
                            byte[] bytes = File.ReadAllBytes(file);
                            entry.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                return memory.ToArray();
            }
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string host = request.Headers["X-Original-Host"] ?? request.Url.Authority;
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + host + path);
            bool post = request.HttpMethod == "POST";
            string[] parts = path.Trim('/').Split('/');
            if (path == "/mixer/updater_stable.xml")
            {
                UpdateFeed(context);
            }
            else if (path == "/analytics" && post)
            {
                Analytics(context);
            }
            else if (path.StartsWith("/api/v1/"))
            {
                Store(context, string.Join("/", parts.Skip(2)), post, host);
            }
            else if (parts.Length == 3 && parts[0] == "files" && assets.ContainsKey(parts[1]))
            {
                string file = Path.Combine(dataFolder, "assets", parts[1], Path.GetFileName(parts[2]));
                if (File.Exists(file))
                {
                    Send(context, 200, "image/png", File.ReadAllBytes(file));
                }
                else
                {
                    Error(context, 404, "No such file");
                }
            }
            else if (parts.Length == 2 && parts[0] == "downloads" && assets.ContainsKey(Path.GetFileNameWithoutExtension(parts[1])))
            {
                string[] maps = (request.QueryString["maps"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                Send(context, 200, "application/zip", Zip(Path.GetFileNameWithoutExtension(parts[1]), maps));
            }
            else
            {
                Error(context, 404, "Not found: " + path);
            }
        }

        // The feed lists each version of data/version.txt (one a line) as a release.
        static void UpdateFeed(HttpListenerContext context)
        {
            var feed = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Releases>\n");
            foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "version.txt")))
            {
                Version version;
                if (Version.TryParse(line.Trim(), out version))
                {
                    feed.AppendFormat("  <Release Version=\"{0}\" Url=\"https://library.example/library/account/\" />\n", version);
                }
            }
            Send(context, 200, "application/xml", Encoding.UTF8.GetBytes(feed.Append("</Releases>\n").ToString()));
        }

        // Appends each event {"name": ..., "data": {...}} as one line to analytics.log in the data folder.
        static void Analytics(HttpListenerContext context)
        {
            JObject body = Body(context);
            if (body == null || body["name"] == null || body["name"].Type != JTokenType.String || !(body["data"] is JObject))
            {
                Error(context, 400, "An event needs a name and a data object");
                return;
            }
            File.AppendAllText(Path.Combine(dataFolder, "analytics.log"), body.ToString(Formatting.None) + "\n");
            Send(context, 204, null, new byte[0]);
        }

        static void Store(HttpListenerContext context, string route, bool post, string host)
        {
            string email = User(context);
            string[] parts = route.Split('/');
            if (route == "auth/login" && post)
            {
                JObject body = Body(context);
                string user = body == null ? null : (string)body["email"];
                string password = body == null ? null : (string)body["password"];
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                {
                    Error(context, 401, "Email and password are required");
                    return;
                }
                // Any non-empty email and password opens a session here, and the password is never
                // checked, unlike a real sign-in service, which would refuse wrong credentials;
                // tokens are kept only in memory, so a restart signs every client out.
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = user;
                Json(context, new JObject { { "token", token }, { "email", user } });
            }
            else if (route == "categories")
            {
                Json(context, CategoryTree());
            }
            else if (route == "assets")
            {
                Json(context, Search(context.Request.QueryString, host));
            }
            else if (email == null)
            {
                Error(context, 401, "Please sign in");
            }
            else if (route == "auth/session")
            {
                Json(context, new JObject { { "email", email } });
            }
            else if (route == "user")
            {
                Json(context, new JObject
                {
                    { "email", email }, { "points", WalletPoints }, { "accessResolution", AccessResolution },
                    { "subscription", null }, { "mixerTrial", null },
                });
            }
            else if (route == "user/trial" && post)
            {
                // The licence stand-in: no trial is ever granted.
                Error(context, 403, "No trial is available for this account");
            }
            else if (route == "user/acquired")
            {
                var list = new JArray();
                foreach (var item in Acquired(email))
                {
                    list.Add(new JObject { { "assetID", item.Key }, { "resolution", item.Value }, { "exrAccess", false } });
                }
                Json(context, list);
            }
            else if (parts.Length == 3 && parts[0] == "assets" && parts[2] == "download" && post)
            {
                Download(context, email, parts[1], host);
            }
            else
            {
                Error(context, 404, "Not found: " + route);
            }
        }

        // Acquiring costs the asset's points; the zip is then named as the library's unzip reads it:
        // <name>_<id>_<resolution>_<type>_ms.zip, and holds the maps that the request's components name.
        static void Download(HttpListenerContext context, string email, string id, string host)
        {
            JObject body = Body(context);
            JObject asset;
            if (!assets.TryGetValue(id, out asset))
            {
                Error(context, 404, "No asset " + id);
                return;
            }
            Dictionary<string, int> owned = Acquired(email);
            if (!owned.ContainsKey(id))
            {
                if (body == null || body["acquire"] == null || !body["acquire"].ToObject<bool>())
                {
                    Error(context, 403, "Asset not acquired");
                    return;
                }
                if (asset["points"].ToObject<int>() > WalletPoints)
                {
                    Error(context, 402, "Not enough points: " + asset["points"] + " needed, " + WalletPoints + " in the wallet");
                    return;
                }
                owned[id] = asset["resolution"].ToObject<int>();
            }
            string name = new string(asset["name"].ToString().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            string fileName = string.Format("{0}_{1}_{2}K_{3}_ms.zip", name, id, Math.Max(1, owned[id] / 1024), asset["type"]);
            string maps = string.Join(",", ((body ?? new JObject())["components"] ?? new JArray()).Select(c => (string)c["type"]));
            string url = "http://" + host + "/downloads/" + id + ".zip" + (maps.Length > 0 ? "?maps=" + maps : string.Empty);
            Json(context, new JObject { { "fileName", fileName }, { "url", url }, { "points", WalletPoints } });
        }

        // Counts by type ("<type>_nbHits", 0 where a type has none) at the root, in each category and in each subcategory.
        static JObject CategoryTree()
        {
            var root = new JObject();
            // Every type the client reads is named, 0 where the store has none.
            string[] counts = new[] { "surface", "atlas", "brush" }.Concat(assets.Values.Select(a => a["type"].ToString())).Distinct().Select(t => t + "_nbHits").ToArray();
            foreach (JObject asset in assets.Values)
            {
                string count = asset["type"] + "_nbHits";
                JObject category = Child(root, asset["category"].ToString());
                foreach (JObject node in new[] { root, category, Child(category, asset["subCategory"].ToString()) })
                {
                    foreach (string each in counts.Where(c => node[c] == null))
                    {
                        node[each] = 0;
                    }
                    node[count] = node[count].ToObject<int>() + 1;
                }
            }
            return root;
        }

        static JObject Child(JObject parent, string key)
        {
            if (!(parent[key] is JObject))
            {
                parent[key] = new JObject();
            }
            return (JObject)parent[key];
        }

        // Every word of the query must appear in the asset's id, name, type, categories or tags.
        static JObject Search(System.Collections.Specialized.NameValueCollection query, string host)
        {
            string type = (query["type"] ?? string.Empty).Trim().TrimStart('_');
            string[] words = (query["query"] ?? string.Empty).ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int page, limit;
            int.TryParse(query["page"], out page);
            if (!int.TryParse(query["limit"], out limit) || limit <= 0)
            {
                limit = 20;
            }
            IEnumerable<JObject> found = assets.Values.Where(a => type.Length == 0 || string.Equals(a["type"].ToString(), type, StringComparison.OrdinalIgnoreCase));
            found = found.Where(a =>
            {
                string text = string.Join(" ", new[] { a["id"], a["name"], a["type"], a["category"], a["subCategory"] }.Concat(a["tags"])).ToLowerInvariant();
                return words.All(text.Contains);
            });
            switch (query["sort"])
            {
                case "latest":
                    found = found.OrderByDescending(a => (long)a["created"]);
                    break;
                case "featured":
                    found = found.OrderByDescending(a => (double)a["featured"]);
                    break;
                case "hue":
                case "brightness":
                    found = found.OrderBy(a => (double)a[query["sort"]]);
                    break;
            }
            List<JObject> all = found.ToList();
            var hits = new JArray();
            var facets = new JObject();
            foreach (JObject asset in all.Skip(Math.Max(0, page) * limit).Take(limit))
            {
                JObject hit = (JObject)asset.DeepClone();
                string image = "http://" + host + "/files/" + asset["id"] + "/" + asset["preview"];
                hit["previews"] = new JObject { { "images", new JObject { { "thumbJpg", image }, { "tiny", image }, { "preview", image } } } };
                hits.Add(hit);
            }
            foreach (var group in all.GroupBy(a => a["type"].ToString()))
            {
                facets[group.Key] = group.Count();
            }
            return new JObject
            {
                { "hits", hits }, { "nbHits", all.Count }, { "page", page }, { "nbPages", (all.Count + limit - 1) / limit },
                { "facets", new JObject { { "type", facets } } },
            };
        }

        static Dictionary<string, int> Acquired(string email)
        {
            Dictionary<string, int> owned;
            if (!acquired.TryGetValue(email, out owned))
            {
                acquired[email] = owned = new Dictionary<string, int>();
            }
            return owned;
        }

        static string User(HttpListenerContext context)
        {
            string header = context.Request.Headers["Authorization"] ?? string.Empty;
            string email;
            return header.StartsWith("Bearer ") && sessions.TryGetValue(header.Substring(7), out email) ? email : null;
        }

        static JObject Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                try
                {
                    return JToken.Parse(reader.ReadToEnd()) as JObject;
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        static void Json(HttpListenerContext context, JToken body)
        {
            Send(context, 200, "application/json", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }

        static void Error(HttpListenerContext context, int code, string message)
        {
            Send(context, code, "application/json", Encoding.UTF8.GetBytes(new JObject { { "error", message } }.ToString(Formatting.None)));
        }

        static void Send(HttpListenerContext context, int code, string contentType, byte[] body)
        {
            try
            {
                context.Response.StatusCode = code;
                if (contentType != null)
                {
                    context.Response.ContentType = contentType;
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Answer not sent: " + e.Message);
            }
        }
    }
}
