// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler), which drives Windows'
// Task Scheduler service over COM and so cannot run here. Task folders are kept as directories
// under LocalApplicationData/TaskScheduler (or TASKSCHEDULER_ROOT), each with its access rules in
// a "security" file. Only the members DatabaseSetup calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum TaskRights
    {
        Read = 0x120089,
        Write = 0x120116,
        Execute = 0x1200A0,
        DeleteChild = 0x40,
        Synchronize = 0x100000,
        FullControl = 0x1F01FF,
    }

    public sealed class TaskAccessRule
    {
        public TaskAccessRule(string identity, TaskRights rights, AccessControlType type)
        {
            Identity = identity;
            TaskRights = rights;
            AccessControlType = type;
        }

        public TaskAccessRule(IdentityReference identity, TaskRights rights, AccessControlType type)
            : this(identity?.Value, rights, type) { }

        public string Identity { get; }
        public TaskRights TaskRights { get; }
        public AccessControlType AccessControlType { get; }
    }

    public sealed class TaskSecurity
    {
        internal readonly List<TaskAccessRule> Rules = new List<TaskAccessRule>();

        public void AddAccessRule(TaskAccessRule rule) => Rules.Add(rule);

        internal static TaskSecurity Read(string file)
        {
            var security = new TaskSecurity();
            if (File.Exists(file))
                foreach (var parts in File.ReadAllLines(file).Select(l => l.Split('\t')).Where(p => p.Length == 3))
                    security.AddAccessRule(new TaskAccessRule(parts[0], (TaskRights)Enum.Parse(typeof(TaskRights), parts[1]),
                        (AccessControlType)Enum.Parse(typeof(AccessControlType), parts[2])));
            return security;
        }

        internal void Write(string file) =>
            File.WriteAllLines(file, Rules.Select(r => r.Identity + "\t" + (int)r.TaskRights + "\t" + r.AccessControlType));
    }

    public sealed class TaskFolder
    {
        private const string SecurityFile = "security";
        private readonly string directory;

        internal TaskFolder(string directory)
        {
            this.directory = directory;
        }

        public TaskFolderCollection SubFolders => new TaskFolderCollection(directory);

        public TaskFolder CreateFolder(string subFolderName, TaskSecurity sd)
        {
            var path = Path.Combine(directory, subFolderName);
            if (Directory.Exists(path))
                throw new IOException("Cannot create a file when that file already exists. (" + subFolderName + ")");
            Directory.CreateDirectory(path);
            var folder = new TaskFolder(path);
            if (sd != null)
                folder.SetAccessControl(sd);
            return folder;
        }

        public TaskSecurity GetAccessControl(AccessControlSections includeSections) => TaskSecurity.Read(Path.Combine(directory, SecurityFile));

        public void SetAccessControl(TaskSecurity taskSecurity) => taskSecurity.Write(Path.Combine(directory, SecurityFile));
    }

    public sealed class TaskFolderCollection
    {
        private readonly string directory;

        internal TaskFolderCollection(string directory)
        {
            this.directory = directory;
        }

        public bool Exists(string path) => Directory.Exists(Path.Combine(directory, path));

        public TaskFolder this[string path]
        {
            get
            {
                if (!Exists(path))
                    throw new ArgumentException("No folder " + path);
                return new TaskFolder(Path.Combine(directory, path));
            }
        }
    }

    public sealed class TaskService
    {
        private static TaskService instance;
        private readonly string root;

        private TaskService(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        public static TaskService Instance => instance ?? (instance = new TaskService(
            Environment.GetEnvironmentVariable("TASKSCHEDULER_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler")));

        public TaskFolder RootFolder => new TaskFolder(root);
    }

    /// <summary>A registered task; named by DatabaseSetup's using alias only.</summary>
    public sealed class Task
    {
    }
}
