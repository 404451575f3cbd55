/*
 * Runs one inventory pass of the local machine. Command-line switches select debug output,
 * uninstall or install. Unless uninstalling, it opens a CIM session, fills a JSON object with
 * hardware data and then software data, and posts it to the report endpoint, where a 426 reply
 * starts a self-update. Failures are collected through the shared Helper instance, whose error
 * count and report decide the final entry in the System event log.
 */
using Microsoft.Management.Infrastructure;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace MSLicenseAgent_NG
{
    partial class LicenseAgent

    {
        /// <summary>
        /// Name passed to CimSession.Create, so the data comes from the machine the agent runs on.
        /// </summary>
        static string target = "localhost";
        static string version = Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0, 5);
        /// <summary>
        /// Each endpoint can be replaced by setting the named environment variable, and the
        /// built-in address is used only when that variable is unset.
        /// </summary>
        static string postURL = Environment.GetEnvironmentVariable("MSLA_POST_URL") ?? "https://reports.example/api/server/report";
        static string updateURL = Environment.GetEnvironmentVariable("MSLA_UPDATE_URL") ?? "https://updates.example/licenseAgent/latest/";

        /// <summary>
        /// Removes the scheduled tasks first, then the agent's files, through the helper.
        /// </summary>
        private void uninstall(Helper pHelper, bool pDebug)
        {
            pHelper.deleteTasks();
            pHelper.removeFiles();
        }

        static async Task Main(string[] args)
        {
            LicenseAgent la = new LicenseAgent();
            Helper helper = new Helper();
            helper.WriteColor("[!] MSLicenseAgent Version " + version, ConsoleColor.Cyan);
            var debug = false;

            try
            {
                var uninstall = false;
                var install = false;
                // Arguments are matched exactly and case-sensitively. Any other argument prints
                // the hint and exits with code 1, even when earlier switches were recognized.
                foreach (string argument in args)
                {
                    if (argument.Equals("--debug"))
                    {
                        debug = true;
                        helper.WriteColor("[!!!] Debug mode enabled ", ConsoleColor.DarkGray);
                    }
                    else if (argument.Equals("--uninstall"))
                    {
                        helper.WriteColor("[!!!] Beginn uninstall ", ConsoleColor.White);
                        uninstall = true;

                    }
                    else if (argument.Equals("--install"))
                    {
                        helper.WriteColor("[!!!] Start Installation", ConsoleColor.White);
                        install = true;
                    }
                    else
                    {
                        helper.WriteColor("[!] Unknown parameter, try '--debug' or '--uninstall'", ConsoleColor.Magenta);
                        System.Environment.Exit(1);
                    }
                }

                // Uninstall wins when both switches are given. It skips data gathering, the event
                // log entry and the closing pause.
                if (uninstall)
                {
                    la.uninstall(helper, debug);
                }
                else
                {
                    // Install clears the legacy setup and registers the scheduled task. A nonzero
                    // result from CreateTask is counted as an error, but the scan still runs
                    // afterwards.
                    if (install)
                    {
                        helper.CheckForLegacy();
                        if (helper.CreateTask() != 0)
                        {
                            helper.AddError();
                            helper.WriteError("An error occured while configuring the scheduler!\n");
                        }
                    }

                    // A dynamic JObject lets fields such as Version and Error be added by
                    // assignment. getHardware and getSoftware receive it by ref and add their data
                    // to it.
                    dynamic output = new JObject();
                    output.Version = version;

                    try
                    {
                        CimSession cimSession = CimSession.Create(target);
                        Console.Write("[!] Gathering system data for " + target);

                        try
                        {
                            // A return value of 0 means success. Software is scanned only after
                            // the hardware scan succeeds, and the report is posted only after both
                            // succeed.
                            if (la.getHardware(cimSession, ref output, helper, debug) == 0)
                            {
                                if (debug) { helper.WriteColor("[!!!] Hardwarescan erfolgreich", ConsoleColor.DarkGray); }

                                if (la.getSoftware(cimSession, ref output, helper, debug) == 0)
                                {
                                    if (debug) { helper.WriteColor("[!!!] Softwarescan erfolgreich", ConsoleColor.DarkGray); }
                                    helper.WriteColor("\t- OK", ConsoleColor.Green);
                                    // The result is compared as text. 200 is success, 426 leads to
                                    // an update, and any other text is recorded as an error
                                    // together with that text.
                                    string result = await helper.Post(output.ToString(), postURL);
                                    if (result == "200")
                                    {
                                        helper.WriteColor("\t\t- OK", ConsoleColor.Green);
                                    }
                                    else if (result == "426")
                                    {
                                        {

                                            helper.WriteColor("\t\t- OK", ConsoleColor.Green);
                                            // A 426 is shown as a successful post that also asks
                                            // for an update. An empty string from Autoupdate means
                                            // the update went through, and anything else is
                                            // recorded as the error text.
                                            var updateResult = await helper.Autoupdate(updateURL);

                                            //Request ok but result was not as expected
                                            if (updateResult != "")
                                            {
                                                helper.WriteColor("\t- failed", ConsoleColor.Red);
                                                helper.AddError();
                                                helper.WriteError(updateResult + "\n");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        helper.WriteColor("\t- failed", ConsoleColor.Red);
                                        helper.AddError();
                                        helper.WriteError(result + "\n");
                                    }

                                    cimSession.Close();


                                }
                                else { helper.WriteColor("An error occured while retrieving the software information!", ConsoleColor.Red); }
                            }
                            else { helper.WriteColor("An error occured while retrieving the hardware information!", ConsoleColor.Red); }
                        }
                        catch (Exception err)
                        {
                            // Exceptions from gathering or posting are counted and logged locally,
                            // but they are not sent to the server.
                            helper.AddError();
                            helper.WriteError(err.Message);
                        }

                    }
                    catch (Exception err)
                    {
                        // Failures outside the inner try, such as creating the session, are posted
                        // as the partial JSON with an added Error field. The notice is printed
                        // only if that post returned 200.
                        output.Error = err.Message;
                        string result = await helper.Post(output.ToString(), postURL);
                        if (result == "200")
                        {
                            helper.WriteColor("\t\t- Something went wrong - send error report", ConsoleColor.Red);
                        }
                        //error ocorred while target selecting
                        helper.WriteError("Failed to create CIM-Object\n");
                        helper.WriteError(err.Message);
                    }

                    // Pauses for Enter only in debug mode, and only when errors were recorded, so
                    // the collected messages stay on screen.
                    if (debug && !String.IsNullOrEmpty(helper.GetErrorReport()))
                    {
                        helper.WriteColor("\n\n######## Debug messages: \n" + helper.GetErrorReport(), ConsoleColor.Red);
                        Console.WriteLine("Press Enter to exit");
                        Console.ReadLine();
                    }

                    // Writes one System log entry per run under the source MSLicenseAgent. It uses
                    // ID 10000 with Information when no errors were counted, otherwise ID 11000
                    // with the full error report.
                    using (var myLog = new EventLog("System"))
                    {
                        myLog.Source = "MSLicenseAgent";

                        if (helper.GetErrorCount() == 0)
                        {
                            myLog.WriteEntry("Microsoft License Agent run successful", EventLogEntryType.Information, 10000);
                            helper.WriteColor("\n[!] Everything should be ok. Bye", ConsoleColor.Green);
                            // Both branches wait ten seconds before exiting so the final message
                            // can be read.
                            System.Threading.Thread.Sleep(10000);
                        }
                        else
                        {
                            myLog.WriteEntry(helper.GetErrorReport(), EventLogEntryType.Error, 11000);
                            helper.WriteColor("\n[!]  An error has occurred. Bye", ConsoleColor.Red);
                            System.Threading.Thread.Sleep(10000);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
