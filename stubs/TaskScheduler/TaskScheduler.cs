// Stand-in for the Windows Task Scheduler API (the TaskScheduler package's Microsoft.Win32.TaskScheduler),
// used where the Windows Task Scheduler service is missing. It holds only the members the project calls
// and keeps each registered task as one text file, <task name>.task, in the folder named by the
// variable TASKSCHEDULER_STUB_DIR (by default TaskScheduler under the temp folder).
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }

    public enum TaskRunLevel { LUA, Highest }

    public enum TaskCreation { CreateOrUpdate = 6 }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public void Dispose() { }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class DailyTrigger
    {
        public short DaysInterval { get; set; } = 1;

        public override string ToString() => $"Daily, every {DaysInterval} day(s)";
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }

        public override string ToString() => $"\"{Path}\" {Arguments} (in {WorkingDirectory})";
    }

    public class TaskFolder
    {
        private static string TaskFile(string name)
        {
            string folder = Environment.GetEnvironmentVariable("TASKSCHEDULER_STUB_DIR");
            folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "TaskScheduler") : folder;
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name + ".task");
        }

        /// <summary>
        /// This stub ignores createType and password, checks nothing, and just overwrites the text
        /// file. The library instead registers the task with the Task Scheduler service and returns
        /// the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            File.WriteAllLines(TaskFile(path), new[]
            {
                "Description=" + definition.RegistrationInfo.Description,
                "UserId=" + userId,
                "LogonType=" + logonType,
                "RunLevel=" + definition.Principal.RunLevel,
                "Trigger=" + string.Join("; ", definition.Triggers),
                "Action=" + string.Join("; ", definition.Actions),
            });
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (!File.Exists(TaskFile(name)) && exceptionOnNotExists)
                throw new FileNotFoundException($"The task {name} does not exist.");
            File.Delete(TaskFile(name));
        }
    }
}
