// Stands in for the Windows Task Scheduler (the package TaskScheduler): keeps each registered task as a JSON file
// named after the task in the folder named by the environment variable TASKSCHEDULER_STORE.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        ServiceAccount = 5
    }

    public enum TaskRunLevel
    {
        Highest = 1
    }

    public class ExecAction
    {
        public ExecAction(string pPath)
        {
            Path = pPath;
        }

        public string Path { get; }
    }

    public abstract class Trigger
    {
        public string Kind => GetType().Name;
    }

    public class DailyTrigger : Trigger
    {
        public short DaysInterval { get; set; }
        public DateTime StartBoundary { get; set; }
    }

    public class BootTrigger : Trigger
    {
        public TimeSpan Delay { get; set; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool StopIfGoingOnBatteries { get; set; }
        public bool StartWhenAvailable { get; set; }
        public ProcessPriorityClass Priority { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskLogonType LogonType { get; set; }
        public string UserId { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
    }

    public class Task
    {
        internal Task(JObject pDefinition)
        {
            IsActive = ((JArray)pDefinition["Triggers"])?.Count > 0;
        }

        public bool IsActive { get; }
    }

    public class TaskFolder
    {
        private readonly string _store;

        internal TaskFolder(string pStore)
        {
            _store = pStore;
        }

        public void RegisterTaskDefinition(string pPath, TaskDefinition pDefinition)
        {
            File.WriteAllText(FileOf(pPath), JsonConvert.SerializeObject(pDefinition, Formatting.Indented, new StringEnumConverter()));
        }

        public void DeleteTask(string pName, bool pExceptionOnNotExists)
        {
            if (File.Exists(FileOf(pName)))
            {
                File.Delete(FileOf(pName));
            }
            else if (pExceptionOnNotExists)
            {
                throw new FileNotFoundException("The task " + pName + " does not exist.");
            }
        }

        internal string FileOf(string pName)
        {
            return Path.Combine(_store, pName + ".json");
        }
    }

    public class TaskService : IDisposable
    {
        public TaskService()
        {
            RootFolder = new TaskFolder(Directory.CreateDirectory(Environment.GetEnvironmentVariable("TASKSCHEDULER_STORE")).FullName);
        }

        public TaskFolder RootFolder { get; }

        /// <summary>
        /// pSearchAllFolders is ignored and only the store folder is looked up, while the library
        /// with true also searches subfolders.
        /// </summary>
        public Task FindTask(string pName, bool pSearchAllFolders)
        {
            string file = RootFolder.FileOf(pName);
            return File.Exists(file) ? new Task(JObject.Parse(File.ReadAllText(file))) : null;
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }
}
