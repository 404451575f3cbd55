/*
 * Builds a hardware inventory over a CIM session and writes it as a JSON tree under
 * pContainer.Hardware. It runs four WQL queries against root\cimv2 in a fixed order: processors,
 * memory, disks, then IP-enabled network adapters. Processors, disks and adapters each become a
 * JObject appended to its own JArray, while all memory modules are summed into one gigabyte
 * figure. Per-item failures in the processor, disk and adapter loops are reported and skipped. A
 * CimException from the queries ends the scan with return value 1 instead of 0.
 */
using System;
using Microsoft.Management.Infrastructure;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MSLicenseAgent_NG
{
    partial class LicenseAgent
    {
        /// <summary>
        /// Replaces any existing pContainer.Hardware, and pDebug only switches the grey progress
        /// lines on or off.
        /// </summary>
        public int getHardware(CimSession pCimSession, ref dynamic pContainer, Helper pHelper, bool pDebug)
        {
            string CpuQuery = "SELECT * FROM Win32_Processor";
            string RamQuery = "SELECT * FROM Win32_PhysicalMemory";
            string DisksQuery = "SELECT * from Win32_DiskDrive";
            // The IPEnabled filter leaves out adapters with no IP binding, so they never appear in
            // Interfaces.
            string NicQuery = "SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled = True";

            if (pDebug == true)
            {
                pHelper.WriteColor("[???] Starting Hardwarescan", ConsoleColor.DarkGray);
            }

            try
            {
                // Add variables
                var RamSize = 0.0f;
                // DiskSize is overwritten for each disk rather than accumulated, unlike RamSize.
                var DiskSize = 0.0f;

                // Prepare our data
                pContainer.Hardware = new JObject();

                // The arrays are created before any query runs, so a query that returns no
                // instances still leaves an empty array under its key.
                pContainer.Hardware.Interfaces = new JArray();
                pContainer.Hardware.Disks = new JArray();
                pContainer.Hardware.Processors = new JArray();

                if (pDebug == true)
                {
                    pHelper.WriteColor("[!!!] Scanning Processor", ConsoleColor.DarkGray);
                }
                
                // Get processors
                foreach (CimInstance info in pCimSession.QueryInstances(@"root\cimv2", "WQL", CpuQuery))
                {
                    // Gather up the information from the processor
                    try
                    {
                        // Start processor object
                        dynamic Processor = new JObject();
                            
                        // Add the attributes to our processor
                        Processor.Model = info.CimInstanceProperties["Name"].Value.ToString();
                        // A missing property makes Value null and ToString throw; the catch below
                        // then drops the whole processor, because Add is the last step and no
                        // partial object is appended.
                        Processor.Cores = info.CimInstanceProperties["NumberOfCores"].Value.ToString();
                        Processor.Id = info.CimInstanceProperties["ProcessorId"].Value.ToString();
                        Processor.Socket = info.CimInstanceProperties["SocketDesignation"].Value.ToString();
                            
                        // Add processor to our array
                        pContainer.Hardware.Processors.Add(Processor);
                    }
                    catch
                    {
                        // The instance's own ToString text identifies which processor was skipped.
                        pHelper.WriteError("Failed to find information from: " + info.ToString());
                    }
                }

                if (pDebug == true)
                {
                    pHelper.WriteColor("[!!!] Scanning RAM", ConsoleColor.DarkGray);
                }
                
                // Get total amount of RAM
                IEnumerable<CimInstance> rams = pCimSession.QueryInstances(@"root\cimv2", "WQL", RamQuery);
                // Unlike the other loops, this one has no per-item catch, and only CimException is
                // caught further out.
                foreach(CimInstance info in rams)
                {
                    // Capacity is in bytes. For example, two modules of 8589934592 sum to
                    // 17179869184, which the division below turns into 16, and the "0.####" format
                    // writes "16".
                    RamSize += float.Parse(info.CimInstanceProperties["Capacity"].Value.ToString());
                }

                // Calc total ram
                RamSize = RamSize / 1024 / 1024 / 1024;

                // Add ram to the hardware object
                pContainer.Hardware.Ram = RamSize.ToString("0.####");
                
                if (pDebug == true)
                {
                    pHelper.WriteColor("[!!!] Scanning Disks", ConsoleColor.DarkGray);
                }

                // Get disk(s)
                foreach (CimInstance info in pCimSession.QueryInstances(@"root\cimv2", "WQL", DisksQuery))
                {
                    // Gather up the information from the disks
                    try
                    {
                        // Start disk object
                        dynamic myDisk = new JObject();

                        // Add the attributes to our disk
                        myDisk.Model = info.CimInstanceProperties["Model"].Value.ToString();

                        // Get the size of the disk in GB
                        DiskSize = float.Parse(info.CimInstanceProperties["Size"].Value.ToString());
                        // Converts bytes to GiB. For example, 500107862016 bytes becomes about
                        // 465.76, and the "0" format rounds it to "466".
                        DiskSize = DiskSize / 1024 / 1024 / 1024;

                        // Add the attributes to our disk
                        myDisk.Size = DiskSize.ToString("0");
                        myDisk.Index = info.CimInstanceProperties["Index"].Value.ToString();
                        // A disk whose SerialNumber is null throws here and is skipped whole,
                        // since it is only added after every field is set.
                        myDisk.SerialNumber = info.CimInstanceProperties["SerialNumber"].Value.ToString();

                        // Add disk to our array
                        pContainer.Hardware.Disks.Add(myDisk);                 
                    }
                    catch
                    {
                        pHelper.WriteError("Failed to find information from: " + info.ToString());
                    }
                }
                
                if (pDebug == true)
                {
                    pHelper.WriteColor("[!!!] Scanning NICs", ConsoleColor.DarkGray);
                }

                // Get interface(s)
                foreach (CimInstance info in pCimSession.QueryInstances(@"root\cimv2", "WQL", NicQuery))
                {
                    try
                    {
                        // Start nic object
                        dynamic myNic = new JObject();
                        
                        // Add the attributes to our nic
                        myNic.Ips = new JArray();

                        // Mac, Model and Index must all be readable, or the adapter is skipped by
                        // the catch below.
                        myNic.Mac = info.CimInstanceProperties["MACAddress"].Value.ToString();
                        myNic.Model = info.CimInstanceProperties["Description"].Value.ToString();
                        myNic.Index = info.CimInstanceProperties["Index"].Value.ToString();

                        // Loop all IP addresses
                        if (info.CimInstanceProperties["IPAddress"].Value != null)
                        {
                            // IPAddress arrives as a string array. When it is null, the adapter is
                            // still added, with an empty Ips array.
                            foreach (var ip in (String[])info.CimInstanceProperties["IPAddress"].Value)
                            {
                                myNic.Ips.Add(ip);
                            }
                        }
                            
                        // Add nic to our array
                        pContainer.Hardware.Interfaces.Add(myNic);
                    }
                    catch
                    {
                        // Only this adapter is lost, and the loop continues with the next
                        // instance.
                        pHelper.WriteError("Failed to find information from: " + info.ToString());
                    }
                }

                // Return good exit code
                return 0;
            }
            catch (CimException e)
            {
                // Whatever Hardware data was built before the failure stays in pContainer, because
                // the object was attached before the first query ran.
                pHelper.AddError();
                pHelper.WriteError(e.Message + "\n");

                // Return bad exit code
                return 1;
            }
              
        }
    }
}
