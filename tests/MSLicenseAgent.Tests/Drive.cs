/*
 * Builds one sandbox per test and runs the agent in it: Root under the temp folder, a free
 * loopback port for the report server, and agent runs with Root as working directory. Run points
 * the agent at the stubs through environment variables: the CIM repository file, the task store
 * under Root, the report and update URLs on that port and a local event log folder. Tasks,
 * Reports, EventLog and ServerOutput read back what the runs and the server leave. Repository
 * changes and StartServer have to come before Run; Dispose kills the server and deletes Root.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace MSLicenseAgent.Tests
{
    // A temporary folder that stands in for drive C, the report server stand-in beside it,
    // and the built agent started in it under mono, as a user starts it
    public sealed class Drive : IDisposable
    {
        /// <summary>
        /// A new Guid per Drive, so tests running at the same time never share a folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "msla-" + Guid.NewGuid());
        public readonly string Url;
        /// <summary>
        /// The shipped repository beside the test assembly; WriteRepository moves it to a copy in
        /// Root, and null makes Run remove CIM_REPOSITORY.
        /// </summary>
        public string Repository = Path.Combine(AppContext.BaseDirectory, "cim-repository.json");
        /// <summary>
        /// Code of the last Run only; each Run overwrites it.
        /// </summary>
        public int ExitCode;
        private readonly StringBuilder _serverOutput = new StringBuilder();
        private Process _server;

        public Drive()
        {
            Directory.CreateDirectory(Path.Combine(Root, @"C:\Program Files\"));
            Directory.CreateDirectory(Path.Combine(Root, @"C:\Program Files (x86)\"));
            // Port 0 lets the system pick a free port; it is released at once so the report server
            // can listen on it, and until StartServer nothing does.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
        }

        public string Tasks => Path.Combine(Root, "tasks");

        public string ServerOutput
        {
            get
            {
                lock (_serverOutput)
                {
                    return _serverOutput.ToString();
                }
            }
        }

        public static string AgentVersion => AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "MSLicenseAgent.exe")).Version.ToString(3);

        /// <summary>
        /// File names sort as text, so with ten reports 10.json comes before 2.json; no server
        /// folder gives an empty array.
        /// </summary>
        public JObject[] Reports => Directory.Exists(Path.Combine(Root, "server", "reports"))
            ? Directory.GetFiles(Path.Combine(Root, "server", "reports")).OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f))).ToArray()
            : new JObject[0];

        /// <summary>
        /// Holds the entries of every run of this Drive, in no set order, so tests only look for
        /// text in it.
        /// </summary>
        public string EventLog => Directory.Exists(Path.Combine(Root, "eventlog", "System"))
            ? string.Concat(Directory.GetFiles(Path.Combine(Root, "eventlog", "System"), "*.log").Select(File.ReadAllText))
            : "";

        /// <summary>
        /// Reads the current Repository, so repeated calls add up; writing to Root leaves the
        /// shipped file untouched. With Repository null the read fails.
        /// </summary>
        public void WriteRepository(Action<JObject> pChange)
        {
            JObject repository = JObject.Parse(File.ReadAllText(Repository));
            pChange(repository);
            Repository = Path.Combine(Root, "repository.json");
            File.WriteAllText(Repository, repository.ToString());
        }

        public void StartServer(string pLatestVersion)
        {
            // The paths are quoted because they may hold spaces.
            _server = Mono("\"" + Path.Combine(AppContext.BaseDirectory, "ReportServer.exe") + "\" " + Url + " " + pLatestVersion + " \"" + Path.Combine(Root, "server") + "\"");
            _server.Start();
            // The server prints its first line only after its listener has started, so this
            // blocking read keeps Run from posting before the server listens.
            _serverOutput.AppendLine(_server.StandardOutput.ReadLine());
            // The remaining lines are copied in the background under the same lock that
            // ServerOutput takes.
            System.Threading.Tasks.Task.Run(() =>
            {
                string line;
                while ((line = _server.StandardOutput.ReadLine()) != null)
                {
                    lock (_serverOutput)
                    {
                        _serverOutput.AppendLine(line);
                    }
                }
            });
        }

        /// <summary>
        /// The arguments are joined with spaces, unquoted.
        /// </summary>
        public string Run(params string[] pArgs)
        {
            Process agent = Mono("\"" + Path.Combine(AppContext.BaseDirectory, "MSLicenseAgent.exe") + "\" " + string.Join(" ", pArgs));
            agent.StartInfo.WorkingDirectory = Root;
            agent.StartInfo.RedirectStandardInput = true;
            // The start info copies this process's environment, so the variable is removed first;
            // otherwise an outside CIM_REPOSITORY would reach the agent when Repository is null.
            agent.StartInfo.EnvironmentVariables.Remove("CIM_REPOSITORY");
            if (Repository != null)
            {
                agent.StartInfo.EnvironmentVariables["CIM_REPOSITORY"] = Repository;
            }
            agent.StartInfo.EnvironmentVariables["TASKSCHEDULER_STORE"] = Tasks;
            agent.StartInfo.EnvironmentVariables["MSLA_POST_URL"] = Url + "api/server/report";
            agent.StartInfo.EnvironmentVariables["MSLA_UPDATE_URL"] = Url + "licenseAgent/latest/";
            agent.StartInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Root, "eventlog");
            agent.Start();
            // Closing standard input gives any console read in the agent end of input instead of a
            // wait.
            agent.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking the agent.
            string output = agent.StandardOutput.ReadToEnd();
            agent.WaitForExit();
            ExitCode = agent.ExitCode;
            return output;
        }

        public void Dispose()
        {
            // The server loops forever, so it is killed; then Root goes with its reports, logs and
            // tasks.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
            }
            Directory.Delete(Root, true);
        }

        private static Process Mono(string pArguments)
        {
            // UseShellExecute has to be false for standard output to be redirected.
            return new Process { StartInfo = new ProcessStartInfo("mono", pArguments) { UseShellExecute = false, RedirectStandardOutput = true } };
        }
    }
}
