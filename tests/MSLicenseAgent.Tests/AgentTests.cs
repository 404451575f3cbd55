/*
 * End-to-end tests that start the built agent under mono through Drive and check what it leaves
 * behind: console output and exit code, the reports the local server saved, the event log files
 * and the task files in the scheduler store. Each test wraps its Drive in a using block, so the
 * temporary folder is deleted and the server killed even when an assertion fails. Within a test,
 * repository edits and files are made before StartServer and Run, because the agent reads them
 * while it runs. The version given to StartServer sets the server's answer: 200 when the Version
 * in the posted report is not below it, 426 when it is.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MSLicenseAgent.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void UnknownArgumentPrintsHintAndExitsWithOne()
        {
            using (Drive drive = new Drive())
            {
                Assert.Contains("Unknown parameter", drive.Run("--bogus"));
                // ExitCode is set by Drive.Run once the agent process has exited, so it belongs to
                // the run just above.
                Assert.Equal(1, drive.ExitCode);
            }
        }

        [Fact]
        public void InventoryRunPostsTheWholeReport()
        {
            using (Drive drive = new Drive())
            {
                // a second guest whose name needs EscapeWql, with a KVP status other than 2
                drive.WriteRepository(repository =>
                {
                    // WriteRepository edits a copy in the Drive's folder, so the shipped
                    // repository is unchanged for other tests. The stub reads a name holding a
                    // quote and a backslash only from a double-quoted string with backslash
                    // escapes: odd"\name has to arrive as "odd\"\\name", which its regex captures
                    // and its Regex.Replace turns back into odd"\name before comparing.
                    JToken virtualization = repository[@"root\virtualization\v2"];
                    ((JArray)virtualization["Msvm_ComputerSystem"]).Add(new JObject { ["ElementName"] = "VM-LINUX", ["Name"] = @"odd""\name", ["EnabledState"] = 3, ["Description"] = "Microsoft Virtual Machine" });
                    ((JArray)virtualization["Msvm_KvpExchangeComponent"]).Add(new JObject { ["SystemName"] = @"odd""\name", ["OperationalStatus"] = new JArray(3) });
                });
                // Path.Combine keeps the Windows path as one segment under Root, as the Drive
                // constructor does for Program Files; the report is expected to carry the line
                // after "Overall summary:" with its leading spaces, as asserted below.
                string log = Path.Combine(drive.Root, @"C:\Program Files\", "Microsoft SQL Server", "150", "Setup Bootstrap", "Log");
                Directory.CreateDirectory(log);
                File.WriteAllText(Path.Combine(log, "Summary.txt"), "Overall summary:\n  Package properties: MSSQL 2019 Standard Edition\n");
                // The latest version equals the agent's, so the report is answered with 200 rather
                // than 426.
                drive.StartServer(Drive.AgentVersion);

                string output = drive.Run();

                Assert.Contains("\t\t- OK", output);
                // Single also fails if this run posted no report or more than one.
                JObject report = drive.Reports.Single();
                JToken hardware = report["Hardware"];
                // The expected counts and values come from cim-repository.json beside the test
                // assembly, plus the guest added above.
                Assert.Equal(2, hardware["Processors"].Count());
                Assert.Equal("32", (string)hardware["Ram"]);
                Assert.Equal("447", (string)hardware["Disks"].Single()["Size"]);
                Assert.Equal(new[] { "192.0.2.10", "fe80::1c2d:3e4f:5a6b:7c8d" }, hardware["Interfaces"].Single()["Ips"].Values<string>());
                JToken software = report["Software"];
                Assert.Equal("7XK2L53", (string)software["Hostinfo"]["Serial"]);
                Assert.Equal("SRV-APP01 (corp.example)", (string)software["Hostinfo"]["Hostname"]);
                Assert.Equal("Microsoft Windows Server 2019 Standard", (string)software["Hostinfo"]["Os"]);
                Assert.Equal(2, software["Inventory"].Count());
                Assert.Equal("kms.corp.example", (string)software["Licenses"].Single()["KMS"]);
                Assert.Equal("25", (string)software["RDS_CALs"].Single()["Amount"]);
                Assert.Equal(2, software["Features"].Count());
                // The first guest comes from the repository file; the second is the one added
                // above and is expected as Unknown.
                Assert.Equal(new[] { "Windows VM", "Unknown" }, software["Specials"]["HypervVms"]["VmIndex"].Select(vm => (string)vm["OS_Type"]));
                JToken sql = software["Specials"]["MSSQLInstances"]["InstanceIndex"].Single();
                Assert.Equal("15.0.2000.5", (string)sql["Version"]);
                Assert.Equal("0", (string)sql["SPLevel"]);
                Assert.Equal("Standard Edition (64-bit)", (string)sql["SKUName"]);
                Assert.Equal("  Package properties: MSSQL 2019 Standard Edition", (string)software["Logs"]["MSSQL"].Single()["Entry"]);
                // EventLog joins every log file of this Drive; a successful run is expected to log
                // InstanceID 10000, while the failing runs below expect 11000.
                Assert.Contains("InstanceID: 10000", drive.EventLog);
            }
        }

        [Fact]
        public void DebugRunPrintsDebugLinesAndTheErrorReport()
        {
            using (Drive drive = new Drive())
            {
                // Without Win32_TSLicenseKeyPack the stub throws "Invalid class" for any query on
                // it, yet the run must still post a report and list "No RDS CALs found" among the
                // debug messages.
                drive.WriteRepository(repository => ((JObject)repository[@"root\cimv2"]).Remove("Win32_TSLicenseKeyPack"));
                // a 32-bit Windows has no Program Files (x86)
                Directory.Delete(Path.Combine(drive.Root, @"C:\Program Files (x86)\"));
                drive.StartServer(Drive.AgentVersion);

                string output = drive.Run("--debug");

                Assert.Contains("[!!!] Scanning Processor", output);
                Assert.Contains("######## Debug messages: \nNo RDS CALs found", output);
                Assert.Single(drive.Reports);
            }
        }
    }

    public class ReportServerTests
    {
        [Fact]
        public void OutdatedAgentFetchesLaunchesAndDeletesTheUpdate()
        {
            using (Drive drive = new Drive())
            {
                // The server answers GET requests under licenseAgent/latest/ with the file of that
                // name from server/updates; latest 99.0.0 is above an agent version such as 1.4.2,
                // so the report gets 426.
                Directory.CreateDirectory(Path.Combine(drive.Root, "server", "updates"));
                File.WriteAllText(Path.Combine(drive.Root, "server", "updates", "MS_LA_setup.msi"), "setup");
                drive.StartServer("99.0.0");

                drive.Run();

                // Url has the base path /, so the installer is requested at
                // /licenseAgent/latest/MS_LA_setup.msi.
                Assert.Contains("GET /licenseAgent/latest/MS_LA_setup.msi: answered 200", drive.ServerOutput);
                // The installer saved under the temporary folder in Root must be gone after the
                // run.
                Assert.False(File.Exists(Path.Combine(drive.Root, @"C:\Windows\Temp\MSLicenseAgent_setup.msi")));
                Assert.Contains("InstanceID: 10000", drive.EventLog);

                // the update is gone from the server: its 404 is no installer
                File.Delete(Path.Combine(drive.Root, "server", "updates", "MS_LA_setup.msi"));
                // The server still runs with 99.0.0, so this second run is again answered 426 and
                // its GET now gets 404.
                Assert.Contains("\t- failed", drive.Run());
                // EventLog still holds the first run's 10000 entry, so only 11000 shows that this
                // run failed.
                Assert.Contains("InstanceID: 11000", drive.EventLog);
            }
        }

        [Fact]
        public void FailedCimSessionPostsAnErrorReport()
        {
            using (Drive drive = new Drive())
            {
                // Null makes Run remove CIM_REPOSITORY, so the stub's Create reads a null path and
                // wraps that failure in a CimException whose message starts with "Cannot read the
                // CIM repository".
                drive.Repository = null;
                drive.StartServer(Drive.AgentVersion);

                drive.Run();

                JObject report = drive.Reports.Single();
                Assert.Contains("Cannot read the CIM repository", (string)report["Error"]);
                // The error report is posted without a Hardware section.
                Assert.Null(report["Hardware"]);
            }
        }

        [Fact]
        public void FailedPostEndsWithEntry11000()
        {
            using (Drive drive = new Drive())
            {
                // No StartServer here: the port picked in Drive's constructor was released and
                // nothing listens on it, so the POST is refused and the refusal text is expected
                // in the event log.
                drive.Run();

                Assert.Contains("InstanceID: 11000", drive.EventLog);
                Assert.Contains("Connection refused", drive.EventLog);
            }
        }
    }

    public class TaskSchedulerTests
    {
        /// <summary>
        /// The task store keeps each task as its name plus .json in drive.Tasks, so these are the
        /// files of the two tasks.
        /// </summary>
        private const string TaskFile = "MS License Agent.json";
        private const string StartupFile = "MS License Agent Startup.json";

        /// <summary>
        /// Both tasks get only a BootTrigger, which is enough for the stub's Task.IsActive to read
        /// true.
        /// </summary>
        private static void StoreOlderInstall(Drive pDrive)
        {
            Directory.CreateDirectory(pDrive.Tasks);
            File.WriteAllText(Path.Combine(pDrive.Tasks, TaskFile), "{ \"Triggers\": [ { \"Kind\": \"BootTrigger\" } ] }");
            File.WriteAllText(Path.Combine(pDrive.Tasks, StartupFile), "{ \"Triggers\": [ { \"Kind\": \"BootTrigger\" } ] }");
        }

        [Fact]
        public void InstallReplacesAnOlderInstallThenKeepsItsOwnTask()
        {
            using (Drive drive = new Drive())
            {
                StoreOlderInstall(drive);
                // Written as one file name under Root, like the other Windows paths; the install
                // is expected to delete it.
                string legacy = Path.Combine(drive.Root, @"C:\Windows\SysNative\MSLicenseAgent.exe");
                File.WriteAllText(legacy, "legacy");
                drive.StartServer(Drive.AgentVersion);

                Assert.Contains("FOUND LEGACY SCHEDULES", drive.Run("--install"));

                Assert.False(File.Exists(legacy));
                // Only the agent's own task remains: the Startup task is deleted and the main
                // file, which held only a trigger, is stored anew with principal, action and
                // triggers.
                Assert.Equal(new[] { TaskFile }, Directory.GetFiles(drive.Tasks).Select(Path.GetFileName));
                string stored = File.ReadAllText(Path.Combine(drive.Tasks, TaskFile));
                JObject task = JObject.Parse(stored);
                Assert.Equal(@"NT AUTHORITY\SYSTEM", (string)task["Principal"]["UserId"]);
                Assert.Equal("Highest", (string)task["Principal"]["RunLevel"]);
                Assert.Equal(@"C:\Program Files\velraRex managed IT AG\MSLicenseAgent\bin\MSLicenseAgent.exe", (string)task["Actions"].Single()["Path"]);
                // Json.NET writes StartBoundary as a date and Delay as TimeSpan text such as
                // 00:01:10, hence the parse below; both are only checked against ranges.
                DateTime start = (DateTime)task["Triggers"].Single(t => (string)t["Kind"] == "DailyTrigger")["StartBoundary"];
                Assert.InRange(start.TimeOfDay, TimeSpan.FromHours(8), TimeSpan.FromHours(16));
                TimeSpan delay = TimeSpan.Parse((string)task["Triggers"].Single(t => (string)t["Kind"] == "BootTrigger")["Delay"]);
                Assert.InRange(delay, TimeSpan.Zero, TimeSpan.FromSeconds(119));
                Assert.Single(drive.Reports);

                // A second install in the same Drive now runs against the task just stored.
                Assert.Contains("Searching for ScheduledTask module\t- OK", drive.Run("--install"));

                // Comparing the whole text checks that the second install leaves the stored task
                // as it was.
                Assert.Equal(stored, File.ReadAllText(Path.Combine(drive.Tasks, TaskFile)));
                // Reports gathers the files of both runs, so 2 means this run posted one more.
                Assert.Equal(2, drive.Reports.Length);
            }
        }

        [Fact]
        public void UninstallRemovesBothTasksAndPostsNothing()
        {
            using (Drive drive = new Drive())
            {
                StoreOlderInstall(drive);
                drive.StartServer(Drive.AgentVersion);

                drive.Run("--uninstall");

                // Both the main and the Startup task files must be gone.
                Assert.Empty(Directory.GetFiles(drive.Tasks));
                // The server is running, so a posted report would have left a file here.
                Assert.Empty(drive.Reports);
            }
        }
    }
}
