/*
 * Collects a software and host inventory from a machine over an existing CIM session and writes it
 * into a JSON tree under pContainer.Software. getSoftware first builds the empty tree, then runs a
 * fixed series of WQL queries (BIOS, system, OS, Microsoft products, active licenses, RDS key
 * packs, optional features, Hyper-V guests, SQL Server services), each in its own try/catch, so
 * one failing section is logged through pHelper and the rest still run. The OS section must come
 * before the Hyper-V section because it picks the virtualization namespace. EscapeWql quotes
 * values spliced into the Hyper-V and SQL queries, and the SQL program folders are finally handed
 * to pHelper.ScanLogs.
 */
using Microsoft.Management.Infrastructure;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MSLicenseAgent_NG
{
    partial class LicenseAgent
    {
        /// <summary>
        /// Returns 0 when all sections have been attempted, or 1 when a CimException reaches the
        /// outer handler. Section failures of any other kind are caught and logged locally and do
        /// not change the return value. pContainer is filled in place and ends with a replaced
        /// Software property.
        /// </summary>
        public int getSoftware(CimSession pCimSession, ref dynamic pContainer, Helper pHelper, bool pDebug)
        {
            // May be switched to the older root\virtualization namespace by the OS section before
            // the Hyper-V queries use it.
            string cRootVirt = @"root\virtualization\v2";
            string cBIOS = @"Select * From Win32_BIOS";
            string cSystem = @"Select * From Win32_ComputerSystem";
            string cOs = @"Select * From Win32_OperatingSystem";
            string cProd = @"Select * From Win32_Product where Vendor like ""%Microsoft%""";
            string cSPLic = @"Select * From SoftwareLicensingProduct where LicenseStatus = 1";
            string cSWFeatures = @"Select * From Win32_OptionalFeature where installstate = 1";
            string cHypervVM = @"Select * From Msvm_ComputerSystem where description like ""%Virtual%""";
            // Ends with an opening double quote; the escaped VM name and a closing quote are
            // appended per VM to complete the condition.
            string cHyperVKvp = @"select * from Msvm_KvpExchangeComponent where SystemName = """;
            string cNameSpace = @"Select __RELPATH From __NAMESPACE";
            string cSQL_Service = @"Select * From SqlService where SQLServiceType = 1";
            // Unlike cHyperVKvp, this carries no quote; the quotes are added around the escaped
            // service name where the query is built.
            string cSQLInstance = @"Select * From SqlServiceAdvancedProperty where ServiceName = ";
            string cTSLKeyPacket = @"Select * From Win32_TSLicenseKeyPack";
            IEnumerable<CimInstance> result;
            // Counter shared by the Hyper-V and SQL sections; it is reset before each and written
            // to that section's Count afterwards.
            int No = 0;

            try
            {
                // Assigning a new JObject discards any Software data already on the container, so
                // calling this twice yields only the second run's results.
                pContainer.Software = new JObject();
                // SW inventory
                pContainer.Software.Inventory = new JArray();
                // Logs
                pContainer.Software.Logs = new JObject();
                pContainer.Software.Logs.MSSQL = new JArray();
                // SW-Licenses
                pContainer.Software.Licenses = new JArray();
                // 2008R2 RDS-CALs
                pContainer.Software.RDS_CALs = new JArray();
                // Feature Infos
                pContainer.Software.Features = new JArray();

                // Werte für Specials
                pContainer.Software.Specials = new JObject();
                // Count starts as an empty object and is replaced by an integer after the matching
                // section, even if that section failed part-way.
                pContainer.Software.Specials.MSSQLInstances = new JObject();
                pContainer.Software.Specials.MSSQLInstances.Count = new JObject();
                pContainer.Software.Specials.MSSQLInstances.InstanceIndex = new JArray();
                pContainer.Software.Specials.HypervVms = new JObject();
                pContainer.Software.Specials.HypervVms.Count = new JObject();
                pContainer.Software.Specials.HypervVms.VmIndex = new JArray();

                // target is a member of this partial class that is not declared here; its value is
                // copied into the output unchanged.
                pContainer.Software.Target = target;

                // Host infos
                pContainer.Software.Hostinfo = new JObject();
                // These placeholders stay empty JObjects when a query returns no instances or
                // throws before assigning, so consumers can meet either an object or a string.
                pContainer.Software.Hostinfo.Vendor = new JObject();
                pContainer.Software.Hostinfo.Serial = new JObject();
                pContainer.Software.Hostinfo.Hostname = new JObject();
                pContainer.Software.Hostinfo.Model = new JObject();
                pContainer.Software.Hostinfo.Installdate = new JObject();
                pContainer.Software.Hostinfo.Os = new JObject();

                // Host-Status
                pContainer.Software.Hostinfo.Status = "OK";

                // This query call sits outside the BIOS try block, so an exception thrown by the
                // call itself goes to the outer CimException handler rather than the local one.
                result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cBIOS);
                try // BIOS Infos
                {
                    // With several BIOS instances the last serial wins; a null SerialNumber makes
                    // ToString throw, which is logged and leaves Serial as an empty object.
                    foreach (var mInstance in result)
                    {
                        pContainer.Software.Hostinfo.Serial = mInstance.CimInstanceProperties["SerialNumber"].Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("No SerialNumber found" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                try // System Infos
                {
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cSystem);
                    foreach (var mInstance in result)
                    {
                        // Combines name and domain as "Name (Domain)", e.g. HOST1 and example give
                        // "HOST1 (example)".
                        pContainer.Software.Hostinfo.Hostname = mInstance.CimInstanceProperties["Name"].Value.ToString() + " (" + mInstance.CimInstanceProperties["Domain"].Value.ToString() + ")";
                        pContainer.Software.Hostinfo.Model = mInstance.CimInstanceProperties["Model"].Value.ToString();
                        pContainer.Software.Hostinfo.Vendor = mInstance.CimInstanceProperties["Manufacturer"].Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("No Hostinfo found" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                try // OS Infos
                {
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cOs);
                    foreach (var mInstance in result)
                    {
                        // InstallDate is parsed from its string form; a value DateTime.Parse
                        // cannot read throws and ends the OS section, leaving Os unset and
                        // cRootVirt at the v2 namespace.
                        DateTime vInstallDate = DateTime.Parse(mInstance.CimInstanceProperties["InstallDate"].Value.ToString());

                        // Keeps the first 10 characters of the date's culture-formatted string,
                        // e.g. "2019-03-05 00:00:00" becomes "2019-03-05"; a formatted string
                        // shorter than 10 characters makes Remove throw, which the section catch
                        // logs.
                        pContainer.Software.Hostinfo.Installdate = vInstallDate.Date.ToString().Remove(10);
                        pContainer.Software.Hostinfo.Os = mInstance.CimInstanceProperties["Caption"].Value.ToString();
                        // Os now holds a JValue, so .Value yields the caption string; a caption
                        // containing "2008" selects the older virtualization namespace for the
                        // Hyper-V queries below.
                        if (pContainer.Software.Hostinfo.Os.Value.Contains("2008"))
                        {
                            cRootVirt = @"root\virtualization";
                        }
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("Failed to read OS information" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                try // Software Information
                {
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cProd);
                    // Each product adds one entry; if any of the four properties is null, ToString
                    // throws and the remaining products are skipped, while entries already added
                    // stay in Inventory.
                    foreach (var mInstance in result)
                    {
                        dynamic token = new JObject();
                        token.Name = mInstance.CimInstanceProperties["Name"].Value.ToString();
                        token.Publisher = mInstance.CimInstanceProperties["Vendor"].Value.ToString();
                        token.Description = mInstance.CimInstanceProperties["Description"].Value.ToString();
                        token.Version = mInstance.CimInstanceProperties["Version"].Value.ToString();
                        pContainer.Software.Inventory.Add(token);
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("Failed to read software inventory" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                try // Get installed Licenses
                {
                    // Only products whose LicenseStatus is 1 are returned, so Status is always "1"
                    // in these entries.
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cSPLic);
                    foreach (var mInstance in result)
                    {
                        dynamic token = new JObject();
                        token.Description = mInstance.CimInstanceProperties["Description"].Value.ToString();
                        token.KMS = mInstance.CimInstanceProperties["KeyManagementServiceMachine"].Value.ToString();
                        token.ProductKeyID = mInstance.CimInstanceProperties["ProductKeyID"].Value.ToString();
                        token.Status = mInstance.CimInstanceProperties["LicenseStatus"].Value.ToString();

                        pContainer.Software.Licenses.Add(token);
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("Failed to retrieve license information" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                // cTSLKeyPacket - RDS-CALs?
                try
                {
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cTSLKeyPacket);
                    foreach (var mInstance in result)
                    {
                        // The comparison is on the string form of TotalLicenses; packs reporting
                        // exactly 4294967295 are left out of RDS_CALs.
                        if (!(mInstance.CimInstanceProperties["TotalLicenses"].Value.ToString().Equals(@"4294967295")))
                        {
                            dynamic token = new JObject();
                            token.Type = mInstance.CimInstanceProperties["TypeAndModel"].Value.ToString();
                            token.Amount = mInstance.CimInstanceProperties["TotalLicenses"].Value.ToString();
                            token.Version = mInstance.CimInstanceProperties["ProductVersion"].Value.ToString();
                            pContainer.Software.RDS_CALs.Add(token);
                        }
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("No RDS CALs found" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                try // Get SW features
                {
                    result = pCimSession.QueryInstances(@"root\cimv2", "WQL", cSWFeatures);
                    foreach (var mInstance in result)
                    {
                        dynamic token = new JObject();
                        token.Name = mInstance.CimInstanceProperties["Name"].Value.ToString();
                        token.Description = mInstance.CimInstanceProperties["Caption"].Value.ToString();

                        pContainer.Software.Features.Add(token);
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("Failed to retrieve Software Features" + "\n\n");
                    pHelper.WriteError(e.Message);
                }

                No = 0;
                try // Get HyperV-Guests
                {
                    // Runs against cRootVirt, whose value depends on the OS section; if the
                    // namespace does not exist the query throws and the count stays 0.
                    result = pCimSession.QueryInstances(cRootVirt, "WQL", cHypervVM);
                    foreach (var mInstance in result)
                    {
                        dynamic token = new JObject();
                        token.Name = mInstance.CimInstanceProperties["ElementName"].Value.ToString();
                        token.UUID = mInstance.CimInstanceProperties["Name"].Value.ToString();
                        token.State = mInstance.CimInstanceProperties["EnabledState"].Value.ToString();
                        token.Description = mInstance.CimInstanceProperties["Description"].Value.ToString();

                        // Read OS through Hyper-V KVP
                        IEnumerable<CimInstance> OsTypeResult;
                        // One KVP query per VM, keyed by the VM's Name (its UUID); e.g. a Name of
                        // abc produces where SystemName = "abc".
                        OsTypeResult = pCimSession.QueryInstances(cRootVirt, "WQL", cHyperVKvp + EscapeWql(mInstance.CimInstanceProperties["Name"].Value.ToString()) + @"""");

                        // With several KVP instances the last one decides OS_Type; with none,
                        // OS_Type is never set on the token.
                        foreach (var mTypeInstance in OsTypeResult)
                        {
                            // Only the first OperationalStatus element is checked; 2 is labelled
                            // "Windows VM", any other value "Unknown". A missing or non-ushort[]
                            // value throws and ends the whole Hyper-V section.
                            if (((ushort[])mTypeInstance.CimInstanceProperties["OperationalStatus"].Value)[0] == 2)
                            {
                                token.OS_Type = "Windows VM";
                            }
                            else
                            {
                                token.OS_Type = "Unknown";
                            }
                        }

                        pContainer.Software.Specials.HypervVms.VmIndex.Add(token);
                        No += 1;
                    }
                }
                catch (Exception e)
                {
                    pHelper.WriteError("No HyperV VMs found" + "\n");
                    pHelper.WriteError(e.Message);
                }
                // Set after the catch, so the count equals the VMs added before any failure,
                // matching the VmIndex length.
                pContainer.Software.Specials.HypervVms.Count = No;

                No = 0;
                // SQL Installation
                try
                {
                    // Lists the child namespaces under root\Microsoft\SqlServer; only those whose
                    // name contains "ComputerManagement" are queried for SQL services.
                    result = pCimSession.QueryInstances(@"root\Microsoft\SqlServer", "WQL", cNameSpace);
                    foreach (var mInstance in result)
                    {
                        if (mInstance.CimInstanceProperties["Name"].Value.ToString().Contains("ComputerManagement"))
                        {
                            IEnumerable<CimInstance> result2;
                            result2 = pCimSession.QueryInstances(@"root\Microsoft\SqlServer\" + mInstance.CimInstanceProperties["Name"].Value.ToString(), "WQL", cSQL_Service);
                            // One token is produced per service returned, even when none of its
                            // advanced properties match a case below.
                            foreach (var mInstance2 in result2)
                            {

                                dynamic token = new JObject();

                                // Builds where ServiceName = "<escaped name>", e.g. MSSQLSERVER
                                // yields where ServiceName = "MSSQLSERVER".
                                string cProperty = (cSQLInstance + @"""" + EscapeWql(mInstance2.CimInstanceProperties["ServiceName"].Value.ToString()) + @"""");
                                IEnumerable<CimInstance> result3;
                                result3 = pCimSession.QueryInstances(@"root\Microsoft\SqlServer\" + mInstance.CimInstanceProperties["Name"].Value.ToString(), "WQL", cProperty);
                                foreach (var mInstance3 in result3)
                                {
                                    String MsSQL_Property = mInstance3.CimInstanceProperties["PropertyName"].Value.ToString();

                                    // Names not listed are ignored; numeric properties are read
                                    // from PropertyNumValue and text ones from PropertyStrValue.
                                    switch (MsSQL_Property)
                                    {
                                        case "SQLSTATES":
                                            token.SQLStates = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "VERSION":
                                            token.Version = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "SPLEVEL":
                                            token.SPLevel = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "CLUSTERED":
                                            token.Clustered = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "INSTALLPATH":
                                            token.InstallPath = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "DATAPATH":
                                            token.DataPath = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "LANGUAGE":
                                            token.Language = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "FILEVERSION":
                                            token.FileVersion = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "REGROOT":
                                            token.RegRoot = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "SKU":
                                            token.SKU = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "SKUNAME":
                                            token.SKUName = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "INSTANCEID":
                                            token.InstanceID = mInstance3.CimInstanceProperties["PropertyStrValue"].Value.ToString();
                                            break;
                                        case "ISWOW64":
                                            token.IsWOW64 = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            break;
                                        case "VSNAME":
                                            // VSNAME failures are swallowed here, so a missing or
                                            // null value leaves VSName unset without ending the
                                            // SQL section.
                                            try
                                            {
                                                token.VSName = mInstance3.CimInstanceProperties["PropertyNumValue"].Value.ToString();
                                            }
                                            catch
                                            { }
                                            break;
                                    }
                                }
                                pContainer.Software.Specials.MSSQLInstances.InstanceIndex.Add(token);
                                No += 1;
                            }
                        }
                    }
                }
                catch
                {
                    pHelper.WriteError("No SQL_Service present" + "\n");
                }
                pContainer.Software.Specials.MSSQLInstances.Count = No;


                // Get Logs and Errors from SQL-CEIP-Services
                string[] dirs = System.IO.Directory.Exists(@"C:\Program Files (x86)\") ? System.IO.Directory.GetDirectories(@"C:\Program Files (x86)\", "Microsoft*SQL*") : new string[0];
                // GetDirectories with a pattern searches only the top level, so only direct
                // subfolders named like Microsoft*SQL* are passed to ScanLogs.
                for (int i = 0; i < dirs.Length; i++)
                {
                    pHelper.ScanLogs(dirs[i], ref pContainer);
                }
                // This path has no existence check and sits outside any section try, and the outer
                // handler catches only CimException, so a filesystem error here propagates to the
                // caller.
                dirs = System.IO.Directory.GetDirectories(@"C:\Program Files\", "Microsoft*SQL*");
                for (int i = 0; i < dirs.Length; i++)
                {
                    pHelper.ScanLogs(dirs[i], ref pContainer);
                }

                return 0;
            }
            catch (CimException e)
            {
                // A CIM failure outside the per-section handlers ends collection at that point;
                // sections not yet run leave their arrays empty.
                pHelper.AddError();
                pHelper.WriteError(e.Message + "\n");
                return 1;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        /// quote is not doubled again; e.g. a"b\c becomes a\"b\\c.
        /// </summary>
        private static string EscapeWql(string pValue)
        {
            return pValue.Replace(@"\", @"\\").Replace(@"""", @"\""");
        }
    }
}
