/*
 * Clears the TaskQueue data folder by renaming it to a sibling ".Backup" folder, first asking for
 * confirmation unless the first argument contains "/s". If a TaskQueuePanel or TaskQueueServer
 * process is running, both are killed before the move, and the panel executable is started again
 * afterwards, even when the move failed. Processes are found by a case-insensitive substring match
 * on their names, skipping this process and Visual Studio host processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TaskQueueDatabaseCleaner
{
    class Program
    {
        static void Main(string[] args)
        {
            // The switch is matched case-insensitively anywhere in the first argument only, so
            // "/S" or "/silent" both skip the prompt, while later arguments are ignored.
            if(args.Length == 0 || false == args[0].ToLower().Contains("/s"))
            {
                if(DialogResult.Yes != MessageBox.Show("Do you want to clear TaskQueue Database ?", "TaskQueue - Database Cleaner", MessageBoxButtons.YesNo))
                {
                    return;
                }
            }

            // Captured before killing so that the restart below reflects the state at launch; only
            // the panel executable is relaunched, not the server.
            bool isRunning = IsTaskQueueRunning();
            if(isRunning)
            {
                KillTaskQueue();
            }

            BackupDataBase();
            if(isRunning)
            {
                StartTaskQueue();
            }
        }

        public static bool IsApplicationInstanceRunning(string prefix)
        {
            try
            {
                var current = Process.GetCurrentProcess();

                foreach(var process in Process.GetProcesses())
                {
                    // A substring match, so "TaskQueuePanel" also matches any longer name
                    // containing it; if enumeration throws, the method reports false.
                    if(current.Id != process.Id && -1 != process.ProcessName.IndexOf(prefix, StringComparison.CurrentCultureIgnoreCase) && -1 == process.ProcessName.IndexOf("vshost", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                ;
            }

            return false;
        }

        /// <summary>
        /// Uses the same filter as IsApplicationInstanceRunning and returns the first match, or
        /// null when there is none or enumeration throws; SafeKillProcessAndWait loops on one and
        /// kills through the other, so the two filters must stay identical.
        /// </summary>
        public static Process FindApplicationProcess(string prefix)
        {
            try
            {
                var current = Process.GetCurrentProcess();

                foreach(var process in Process.GetProcesses())
                {
                    if(current.Id != process.Id && -1 != process.ProcessName.IndexOf(prefix, StringComparison.CurrentCultureIgnoreCase) && -1 == process.ProcessName.IndexOf("vshost", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return process;
                    }
                }
            }
            catch
            {
                ;
            }

            return null;
        }

        private static string TaskQueueFolderBase
        {
            get
            {
                string result = CommonProgramFilesx86;
                result = Path.Combine(result, @"Trophy\Services\TaskQueue");
                return result;
            }
        }

        private static string TaskQueueFolderDataBase
        {
            get
            {
                string result = string.Empty;
                try
                {
                    using(Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Classes\Trophy", false))
                    {
                        if(null != rk)
                        {
                            // A missing value yields null, and a non-string value throws and is
                            // caught; both fall through to the common application data fallback.
                            result = (string)rk.GetValue("AppDataPath");
                            rk.Close();
                        }
                    }
                }
                catch
                {
                    result = string.Empty;
                }

                if(string.IsNullOrEmpty(result))
                {
                    result = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    // Fallback example: with common application data at C:\ProgramData this gives
                    // C:\ProgramData\TW.
                    result = Path.Combine(result, "TW");
                }

                // Services\TaskQueue is appended whichever base was chosen, for example
                // C:\ProgramData\TW\Services\TaskQueue.
                result = Path.Combine(result, @"Services");
                result = Path.Combine(result, @"TaskQueue");
                return result;
            }
        }

        private static bool IsTaskQueueRunning()
        {
            return (IsApplicationInstanceRunning("TaskQueuePanel") || IsApplicationInstanceRunning("TaskQueueServer"));
        }

        private static void KillTaskQueue()
        {
            SafeKillProcessAndWait("TaskQueuePanel");
            SafeKillProcessAndWait("TaskQueueServer");
        }

        private static void BackupDataBase()
        {
            DirectoryInfo dbDir = new DirectoryInfo(TaskQueueFolderDataBase);
            // The backup is a sibling folder with a suffix, for example
            // ...\Services\TaskQueue.Backup.
            DirectoryInfo dbDirBak = new DirectoryInfo(string.Format("{0}.Backup", dbDir.FullName));

            try
            {
                // The old backup is removed first because MoveTo fails when the target exists, so
                // only one earlier generation is kept.
                if(dbDirBak.Exists)
                {
                    dbDirBak.Delete(true);
                }

                // With no data folder nothing is moved, but any old backup has already been
                // deleted.
                if(dbDir.Exists)
                {
                    dbDir.MoveTo(dbDirBak.FullName);
                }
            }
            catch(Exception ex)
            {
                // The error is only shown, not rethrown, so Main still restarts the panel.
                MessageBox.Show(ex.Message, "DataBase Backup fails");
            }
        }

        private static string CommonProgramFilesx86
        {
            get
            {
                // A pointer size of 8 means a 64-bit process, and PROCESSOR_ARCHITEW6432 is set
                // for a 32-bit process on 64-bit Windows; in both cases the x86 folder is wanted.
                if((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("CommonProgramFiles(x86)");
                }

                return Environment.GetEnvironmentVariable("CommonProgramFiles");
            }
        }

        private static void StartTaskQueue()
        {
            string exeFolder = CommonProgramFilesx86;
            exeFolder = Path.Combine(exeFolder, @"Trophy\Services\TaskQueue\Panel");
            string exeTarget = Path.Combine(exeFolder, "TaskQueuePanel.exe");

            ProcessStart(exeFolder, exeTarget);
        }
        private static void ProcessStart(string exeFolder, string exeTarget)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exeTarget;
            psi.WorkingDirectory = exeFolder;
            // Shell execution launches the panel independently; this program does not wait for it
            // and exits right after.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        private static void SafeKillProcessAndWait(string processPrefix)
        {
            // Kills one match per pass and checks again after 200 ms, so every match is gone
            // before returning; a match that is already exiting, or that this account may not
            // kill, ends the wait instead, so the backup and restart still run.
            while(IsApplicationInstanceRunning(processPrefix))
            {
                Process p = FindApplicationProcess(processPrefix);
                if(null != p)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                        return;
                    }
                }
                Thread.Sleep(200);
            }
        }
    }
}
