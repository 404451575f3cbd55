// Stands in for the report and update servers that the agent posts its report to and fetches its update from.
// mono ReportServer.exe <prefix> <latest version> <folder>, the prefix such as http://127.0.0.1:8080/
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;

namespace ReportServer
{
    class ReportServer
    {
        static void Main(string[] args)
        {
            string prefix = args[0];
            Version latest = new Version(args[1]);
            string reports = Directory.CreateDirectory(Path.Combine(args[2], "reports")).FullName;
            string updates = Path.Combine(args[2], "updates");
            string basePath = new Uri(prefix).AbsolutePath;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + ", latest version " + latest);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod == "POST" && path == basePath + "api/server/report")
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string file = Path.Combine(reports, (Directory.GetFiles(reports).Length + 1) + ".json");
                    File.WriteAllText(file, body);
                    response.StatusCode = new Version((string)JObject.Parse(body)["Version"]) < latest ? 426 : 200;
                    Console.WriteLine("POST " + path + ": saved " + file + ", answered " + response.StatusCode);
                }
                else if (context.Request.HttpMethod == "GET" && path.StartsWith(basePath + "licenseAgent/latest/"))
                {
                    string file = Path.Combine(updates, Path.GetFileName(path));
                    response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (response.StatusCode == 200)
                    {
                        byte[] content = File.ReadAllBytes(file);
                        response.OutputStream.Write(content, 0, content.Length);
                    }
                    Console.WriteLine("GET " + path + ": answered " + response.StatusCode);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
