/*
 * Provides the agent's helper routines. It keeps an in-memory error count and report, prints
 * colored console status, posts JSON to a URL, and makes sure a scheduled task runs the agent
 * executable as SYSTEM. It also removes a legacy executable and old tasks, collects MSSQL edition
 * lines from log files into a dynamic container, and downloads and runs an update installer.
 * CreateTask, deleteTasks, ScanLogs and removeFiles record failures in the count and report. Post
 * and Autoupdate return the failure message as a string instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace MSLicenseAgent_NG
{
    internal class Helper
    {
        private static String _taskName = "MS License Agent";
        private static String _installer = "MS_LA_setup.msi";
        private static String _agentPath = "C:\\Program Files\\velraRex managed IT AG\\MSLicenseAgent\\bin\\MSLicenseAgent.exe";
        private static String _setupFile = "C:\\Windows\\Temp\\MSLicenseAgent_setup.msi";
        private static String _legacyFile = "C:\\Windows\\SysNative\\MSLicenseAgent.exe";

        /// <summary>
        /// Per-instance error state. Each failure path in this class calls AddError and WriteError
        /// together, so the count tracks the number of recorded failures.
        /// </summary>
        private int _error_count = 0;
        private String _error_report = "";
        public void AddError()
        {
            _error_count++;
        }
        public int GetErrorCount()
        {
            return this._error_count;
        }
        public void WriteError(String pError)
        {
            // Appends without a separator, so callers supply their own trailing newline.
            _error_report += pError;
        }
        public String GetErrorReport()
        {
            return _error_report;
        }
        /// <summary>
        /// The color is reset after each line so that later plain Console output keeps the default
        /// color.
        /// </summary>
        public void WriteColor(String pString, ConsoleColor pColour)
        {
            Console.ForegroundColor = pColour;
            Console.WriteLine(pString);
            Console.ResetColor();
        }

        /// <summary>
        /// Returns the numeric HTTP status as text whether or not it indicates success, for example
        /// "404" or "200". It returns the exception message if the request throws, and a fixed text
        /// if either argument is null or empty. Callers must tell these apart by the string's
        /// content.
        /// </summary>
        public async Task<String> Post(String pPayload, String pURL)
        {
            Console.Write("[!] Posting data to Stack");
            if (!String.IsNullOrEmpty(pPayload) && !String.IsNullOrEmpty(pURL))
            {
                try
                {
                    // ServicePointManager is process-wide, so enabling TLS 1.0, 1.1 and 1.2 here
                    // applies to every later connection in the process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (HttpClient client = new HttpClient())
                    {
                        HttpResponseMessage response = await client.PostAsync(pURL, new StringContent(pPayload, Encoding.UTF8, "application/json"));
                        return ((int)response.StatusCode).ToString();
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return "Payload or URL empty";
        }

        /// <summary>
        /// Returns true only when the main task is active and the lookup of the startup task
        /// throws. Any exception from that inner lookup is treated as "no legacy task". Every other
        /// outcome returns false, which makes CreateTask rebuild the tasks.
        /// </summary>
        public bool CheckTask()
        {
            Console.Write("\n[?] Searching for ScheduledTask module");
            using (TaskService ts = new TaskService())
            {
                try
                {
                    // If this lookup or its IsActive read throws, the outer catch treats the main
                    // task as missing.
                    if (ts.FindTask(_taskName, true).IsActive)
                    { 
                        try
                        {
                            if (ts.FindTask("MS License Agent Startup", true).IsActive)
                            {
                                Console.WriteLine("\t- FOUND LEGACY SCHEDULES, PROCEEDING TO DELETE");
                                return false;
                            }
                        }
                        catch
                        {
                            WriteColor("\t- OK", ConsoleColor.Green);
                            return true;
                        }
                    }
                    // Reached when the main task is inactive, or when the startup task exists but
                    // is not active.
                    return false;
                } catch
                {
                    Console.WriteLine("\t- FOUND NO EXISTING TASK, PROCEEDING TO CREATE NEW");
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 0 when the task is already fine or was registered, and 1 when registration
        /// failed and the error was recorded.
        /// </summary>
        public int CreateTask()
        {
            if (!CheckTask())
            {
                Random rng = new Random();
                using (TaskService ts = new TaskService())
                {
                    try
                    {
                        TaskDefinition td = ts.NewTask();
                        Console.Write("\n[!] Deleting old Schedulued Tasks");
                        // Removes both the main and the startup task before the new definition is
                        // registered under the main name. deleteTasks uses its own TaskService
                        // connection.
                        deleteTasks();
                        td.RegistrationInfo.Description = _taskName;
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.StartWhenAvailable = true;
                        td.Settings.Priority = ProcessPriorityClass.BelowNormal;
                        td.Principal.LogonType = TaskLogonType.ServiceAccount;
                        td.Principal.UserId = @"NT AUTHORITY\SYSTEM";
                        td.Principal.RunLevel = TaskRunLevel.Highest;
                        td.Actions.Add(new ExecAction(_agentPath));
                        // Parsing a bare time yields today at 08:00. Adding 0 to 479 random
                        // minutes puts the daily start between 08:00 and 15:59; for example, a
                        // draw of 125 gives 10:05. This spreads runs across machines.
                        td.Triggers.Add(new DailyTrigger { DaysInterval = 1, StartBoundary = DateTime.Parse("08:00:00") + TimeSpan.FromMinutes(rng.Next(480)) });
                        // Delays the boot run by 0 to 119 seconds.
                        td.Triggers.Add(new BootTrigger { Delay = TimeSpan.FromSeconds(rng.Next(120)) });
                        ts.RootFolder.RegisterTaskDefinition(_taskName, td);
                        WriteColor("\t- OK", ConsoleColor.Green);
                        return 0;
                    }
                    catch (Exception e)
                    {
                        WriteColor("\t- Failed. Exiting", ConsoleColor.Red);   
                        AddError();
                        WriteError(e.Message + "\n");
                        return 1;
                    }
                }
            }
            return 0;
        }

        public void deleteTasks()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Passing false means a task that doesn't exist is skipped instead of raising
                    // an error.
                    ts.RootFolder.DeleteTask(_taskName, false);
                    ts.RootFolder.DeleteTask("MS License Agent Startup", false);
                }
            }
            catch (Exception e)
            {
                AddError();
                WriteError("Failed to delete Tasks: " + e.Message);
            }
        }

        /// <summary>
        /// Only deletes the old executable. Errors are printed to the console and are not added to
        /// the error count.
        /// </summary>
        public void CheckForLegacy()
        {
            Console.Write("\n[?] Searching for old Installation");
            try
            {
                // On 64-bit Windows, the SysNative alias lets a 32-bit process reach the real
                // System32 folder instead of the redirected one.
                if (File.Exists(_legacyFile))
                {
                    Console.Write("\t- FOUND LEGACY AGENT, UNINSTALLING..");
                    File.Delete(_legacyFile);
                } else
                {
                    WriteColor("\t- OK", ConsoleColor.Green);
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("IO-Error: " + e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Walks subfolders depth-first. .txt files sitting directly in pPath are not read, only
        /// those in its subfolders. pContainer must expose Software.Logs.MSSQL with an Add method.
        /// Each match appends an object holding the file path and the full line.
        /// </summary>
        public void ScanLogs(String pPath, ref Object pContainer)
        {            
            try
            {
                // One try wraps this whole loop, so an exception ends the scan of the remaining
                // folders at this level. The failure is recorded, and outer recursion levels
                // continue.
                foreach (String folder in Directory.GetDirectories(pPath))
                {
                    foreach (String log in Directory.GetFiles(folder, "*.txt"))
                    {                       
                        String line = "";
                        StreamReader reader = new StreamReader(log);
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Matches "MSSQL" followed later on the same line by "Edition", as in
                            // "MSSQL15 Standard Edition".
                            if(Regex.IsMatch(line, @"MSSQL.*Edition"))
                            {
                                dynamic sql_instance = new JObject();
                                sql_instance.Filename = log;
                                sql_instance.Entry = line;
                                ((dynamic)pContainer).Software.Logs.MSSQL.Add(sql_instance);
                            }

                        }
                    }
                    // Recurses only after all .txt files of this folder have been read.
                    ScanLogs(folder, ref pContainer);
                }
            } catch (Exception e)
            {
                AddError();
                WriteError(e.Message + "\n");
            }

        }

        /// <summary>
        /// Downloads pURL with the installer name appended, so pURL must end with a path separator.
        /// Returns an empty string on success and the exception message otherwise. Launch swallows
        /// its own errors, so an empty result means the download worked, not that the installer
        /// ran.
        /// </summary>
        public async Task<String> Autoupdate(String pURL)
        {
            Console.Write("[!] Updating Agent");
            if (!String.IsNullOrEmpty(pURL))
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // The stale file must be removed first because FileMode.CreateNew throws
                        // if the file already exists.
                        if (File.Exists(_setupFile))
                            File.Delete(_setupFile);
                        // EnsureSuccessStatusCode throws on a non-success status. The catch then
                        // returns that message, and no file is written.
                        using (HttpResponseMessage response = (await client.GetAsync(pURL + _installer)).EnsureSuccessStatusCode())
                        using (FileStream filestream = new FileStream(_setupFile, FileMode.CreateNew))
                            await response.Content.CopyToAsync(filestream);                            
                        Launch(_setupFile, "/passive");
                        // Safe to delete here because Launch waits for the installer process to
                        // exit.
                        File.Delete(_setupFile);
                        return "";
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return "Payload or URL empty";
        }

        /// <summary>
        /// Blocks until the started process exits. Any failure to start or wait is silently
        /// ignored.
        /// </summary>
        private void Launch(String pPath, String pArgs)
        {
            ProcessStartInfo info = new ProcessStartInfo { FileName = pPath, Arguments = pArgs };

            try
            {
                using (Process p = Process.Start(info))
                    p.WaitForExit();
            }
            catch
            {
            }
        }

        public void removeFiles()
        {
            // App should still be running. Needs to wait 5 sek in a sub process and than afterwards remove the remaining files. Should suffice
            try
            {
                ProcessStartInfo info = new ProcessStartInfo { UseShellExecute = true, Arguments = "Start-Sleep 5; Remove-Item -Recurse -Force 'C:\\Program Files\\velraRex managed IT AG\\'", FileName = "Powershell.exe" };
                // The process is not waited on, so the method returns at once. Only a failure to
                // start PowerShell reaches the catch; errors during the deletion itself go unseen.
                Process.Start(info);                  
            } catch (Exception e)
            {
                AddError();
                WriteError("Could not delete Directory: " + e.Message + "\n");
            }

        }

    }

}
