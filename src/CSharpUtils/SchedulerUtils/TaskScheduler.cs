/*
 * Creates and deletes Task Scheduler tasks that run an executable once a day. The two public
 * create methods differ only in the account and run level they pass to RegisterDailyTask: SYSTEM
 * with highest privileges, or the current user with limited rights. Every call opens its own
 * TaskService and disposes it afterwards. Failures are logged as Fatal, recorded in the shared
 * CErrorHandler as WIN_ERROR, and reported as false.
 */
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Security.Principal;

namespace CSharpUtils.SchedulerUtils
{
    /// <summary>
    /// Registers and removes the daily tasks that keep the installed applications up to date.
    /// </summary>
    public static class TaskScheduler
    {
        /// <summary>
        /// The logonType is passed through unchanged; the install tests expect ServiceAccount
        /// together with SYSTEM and Highest.
        /// </summary>
        public static bool CreateSchedulerTaskForAdmin(string taskName, string description, string exePath, string args, TaskLogonType logonType, ILogger log)
        {
            return RegisterDailyTask(taskName, description, exePath, args, "SYSTEM", logonType, TaskRunLevel.Highest, log);
        }

        /// <summary>
        /// A null user makes RegisterDailyTask use the identity running this code, with the limited
        /// LUA run level.
        /// </summary>
        public static bool CreateSchedulerTaskForStdUser(string taskName, string description, string exePath, string args, TaskLogonType logonType, ILogger log)
        {
            return RegisterDailyTask(taskName, description, exePath, args, null, logonType, TaskRunLevel.LUA, log);
        }

        /// <summary>
        /// A missing task is no error.
        /// </summary>
        public static bool DeleteSchedulerTask(string taskName, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    // Passing false means a missing task raises no exception. Any other failure is
                    // caught below and gives false.
                    taskService.RootFolder.DeleteTask(taskName, false);
                }
                isSuccess = true;
                log?.Info($"Scheduler task deleted: {taskName}");
            }
            catch (Exception ex)
            {
                log?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return isSuccess;
        }

        /// <summary>
        /// Registers (or replaces) a task running exePath with args in the exe's folder once a day,
        /// as userId (the current user when null).
        /// </summary>
        private static bool RegisterDailyTask(string taskName, string description, string exePath, string args, string userId, TaskLogonType logonType, TaskRunLevel runLevel, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                // The current Windows identity's name, as WindowsIdentity reports it, is used when
                // the caller passes none.
                userId = userId ?? WindowsIdentity.GetCurrent().Name;
                using (TaskService taskService = new TaskService())
                {
                    TaskDefinition definition = taskService.NewTask();
                    definition.RegistrationInfo.Description = description;
                    definition.Principal.UserId = userId;
                    definition.Principal.LogonType = logonType;
                    definition.Principal.RunLevel = runLevel;
                    // A DailyTrigger with its default settings, so the task runs once every day.
                    definition.Triggers.Add(new DailyTrigger());
                    // The working directory is the executable's own folder. The tests expect an
                    // exe under TargetDir to run in TargetDir.
                    definition.Actions.Add(new ExecAction(exePath, args, Path.GetDirectoryName(exePath)));
                    // CreateOrUpdate replaces an existing task of the same name, so running the
                    // install again does not fail. The password is null, and the user and logon
                    // type are repeated from the principal.
                    taskService.RootFolder.RegisterTaskDefinition(taskName, definition, TaskCreation.CreateOrUpdate, userId, null, logonType);
                }
                isSuccess = true;
                log?.Info($"Scheduler task registered: {taskName} - user:{userId} - action:{exePath} {args}");
            }
            catch (Exception ex)
            {
                // Unlike Utils.HandleException, no method name is passed to Fatal here.
                log?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return isSuccess;
        }
    }
}
