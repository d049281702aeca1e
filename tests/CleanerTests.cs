/*
 * Runs the built cleaner end to end under mono, each test inside its own temporary root. The
 * constructor builds a data folder holding queue.db and a registry value file pointing AppDataPath
 * at it. Environment variables then steer the cleaner's registry and common program files lookups
 * into that root. Dialogs are found and answered with xdotool keystrokes, and results are read
 * back from the file system: whether the data folder became its .Backup sibling, and what the
 * panel copy wrote in its start note.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TaskQueueDatabaseCleaner.Tests
{
    // Each test starts the built cleaner with mono, as a user would, on folders of its own. The
    // cleaner stops matching processes machine-wide, so all tests stay in this class and run one
    // at a time.
    public class CleanerTests : IDisposable
    {
        const string Title = "TaskQueue - Database Cleaner";
        /// <summary>
        /// Four levels up from the test output folder, e.g. tests/bin/Debug/&lt;framework&gt;/
        /// climbs to the repository root, under which the cleaner's src/bin/Debug/net48 build is
        /// expected.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// xUnit creates a new instance per test, so every test gets a fresh root, and Dispose
        /// deletes it.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("cleaner").FullName;
        string Data => Path.Combine(root, "data", "Services", "TaskQueue");
        string Backup => Data + ".Backup";
        string Panel => Path.Combine(root, "cpf", "Trophy", "Services", "TaskQueue", "Panel");
        string Run => Path.Combine(root, "run"); // where the stand-ins for the running programs start

        public CleanerTests()
        {
            Directory.CreateDirectory(Data);
            File.WriteAllText(Path.Combine(Data, "queue.db"), "tasks");
            string key = Directory.CreateDirectory(Path.Combine(root, "reg", "LocalMachine", "software", "classes", "trophy")).FullName;
            // AppDataPath names root/data, the parent of the Services/TaskQueue folder created
            // above.
            File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"AppDataPath\" type=\"string\">{root}/data</value></values>");
        }

        public void Dispose() => Directory.Delete(root, true);

        Process Cleaner(params string[] args) => Cleaner(new[] { "mono" }, args);

        // Starts the cleaner with the given command, which ends in mono.
        Process Cleaner(string[] command, string[] args)
        {
            // The arguments are the rest of the command, then the cleaner's path, then its own
            // arguments; {"setpriv","--bounding-set=-kill","mono"} with {"/s"} gives setpriv
            // --bounding-set=-kill mono <exe> /s.
            var psi = new ProcessStartInfo(command[0], command.Skip(1).Append(Path.Combine(Repo, "src/bin/Debug/net48/TaskQueueDatabaseCleaner.exe")).Concat(args));
            // Lets mono accept backslashed and differently cased paths on this file system.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            // Points the cleaner's panel lookup at root/cpf, the folder under which Panel lives.
            psi.Environment["CommonProgramFiles(x86)"] = Path.Combine(root, "cpf");
            return Process.Start(psi);
        }

        // Copies the stand-in under the given name into the given folder, where it notes its starts.
        static string Place(string folder, string name)
        {
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
            // Without overwrite, File.Copy throws if the name is already placed in that folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "taskqueue"), path);
            return path;
        }

        Process Stub(string name) => Process.Start(new ProcessStartInfo(Place(Run, name)) { WorkingDirectory = Run });

        static string Xdotool(string args)
        {
            // timeout caps each xdotool call at 60 seconds; ReadToEnd returns once its output
            // closes.
            using var p = Process.Start(new ProcessStartInfo("timeout", "60 xdotool " + args) { RedirectStandardOutput = true });
            return p.StandardOutput.ReadToEnd();
        }

        static string Box(string title)
        {
            // --sync waits for a visible match; the first output line is the window id, and an
            // empty one means timeout ended the search.
            string window = Xdotool($"search --sync --onlyvisible --name \"{title}\"").Split('\n')[0];
            Assert.False(window == "", "no box titled " + title);
            return window;
        }

        static void Until(Func<bool> done)
        {
            // Polls every 100 ms and fails after 600 checks, about a minute.
            for(int i = 0; !done(); i++)
            {
                Assert.True(i < 600, "timed out");
                Thread.Sleep(100);
            }
        }

        static void Ends(Process cleaner) => Assert.True(cleaner.WaitForExit(60000), "the cleaner did not end");

        [Fact]
        public void AsksFirstAndMovesTheFolderOnlyOnYes()
        {
            var cleaner = Cleaner();
            Xdotool($"key --window {Box(Title)} Tab space"); // No: Tab moves from Yes to No, space presses it
            Ends(cleaner);
            Assert.True(File.Exists(Path.Combine(Data, "queue.db")));
            Assert.False(Directory.Exists(Backup));

            cleaner = Cleaner();
            // Return presses the focused default, Yes.
            Xdotool($"key --window {Box(Title)} Return");
            Ends(cleaner);
            Assert.False(Directory.Exists(Data));
            Assert.True(File.Exists(Path.Combine(Backup, "queue.db")));
        }

        [Fact]
        public void SilentKeepsOneBackupAndStartsNoPanelWhenNothingRan()
        {
            Directory.CreateDirectory(Backup);
            File.WriteAllText(Path.Combine(Backup, "old.db"), "old");
            Place(Panel, "TaskQueuePanel.exe");

            Ends(Cleaner("/S"));
            Assert.False(Directory.Exists(Data));
            // The earlier old.db is gone, so the previous backup was replaced rather than kept
            // beside the new one.
            Assert.Equal(new[] { Path.Combine(Backup, "queue.db") }, Directory.GetFiles(Backup));
            // Nothing else waits here, since no panel is expected to start.
            Thread.Sleep(500); // time for a wrongly started panel to note its start
            Assert.False(File.Exists(Path.Combine(Panel, "started.txt")));
        }

        [Fact]
        public void AFailedMoveShowsTheErrorAndLeavesTheFolder()
        {
            // A plain file where the backup folder should go makes the move fail.
            File.WriteAllText(Backup, "a file, not a folder");
            // /s skips the question in the other tests, yet a failure still shows a box.
            var cleaner = Cleaner("/s");
            Xdotool($"key --window {Box("DataBase Backup fails")} Return");
            Ends(cleaner);
            Assert.True(File.Exists(Path.Combine(Data, "queue.db")));
        }

        [Fact]
        public void StopsPanelAndServerThenStartsThePanelOnce()
        {
            Place(Panel, "TaskQueuePanel.exe");
            var server = Stub("TaskQueueServer");
            var panel = Stub("TaskQueuePanel");

            Ends(Cleaner("/s"));
            // Both must exit within 10 seconds, which only happens if the cleaner stopped them.
            Assert.True(server.WaitForExit(10000) && panel.WaitForExit(10000));
            Assert.True(File.Exists(Path.Combine(Backup, "queue.db")));
            PanelStartedOnce();
        }

        [Fact]
        public void AServerThisAccountMayNotKillStillLeavesTheBackupAndRestart()
        {
            Place(Panel, "TaskQueuePanel.exe");
            string stub = Place(Run, "TaskQueueServer");
            // nobody needs to traverse root and write in Run so the program can record its start
            // there.
            File.SetUnixFileMode(root, File.GetUnixFileMode(root) | UnixFileMode.OtherExecute);
            File.SetUnixFileMode(Run, File.GetUnixFileMode(Run) | UnixFileMode.OtherWrite);
            // The server runs as nobody, and the cleaner lacks the capability to kill others' processes.
            var server = Process.Start(new ProcessStartInfo("setpriv", "--reuid=nobody --regid=nogroup --clear-groups " + stub) { WorkingDirectory = Run });

            // Dropping the kill capability keeps the cleaner from ending nobody's process even
            // when the tests run as root.
            Ends(Cleaner(new[] { "setpriv", "--bounding-set=-kill", "mono" }, new[] { "/s" }));
            // The server survives the cleaner, so the test ends it itself.
            server.Kill();
            server.WaitForExit();
            Assert.True(File.Exists(Path.Combine(Backup, "queue.db")));
            PanelStartedOnce();
        }

        // The panel was started once from its folder; it is then stopped, and gone when this returns.
        void PanelStartedOnce()
        {
            string note = Path.Combine(Panel, "started.txt");
            // The trailing newline shows the note line was completely written.
            Until(() => File.Exists(note) && File.ReadAllText(note).EndsWith("\n"));
            // Assert.Single requires exactly one line, that is one start, and returns its process
            // id.
            int pid = int.Parse(Assert.Single(File.ReadAllLines(note)));
            Process.GetProcessById(pid).Kill();
            // Waits for the process to vanish so nothing still runs from root when Dispose deletes
            // it.
            Until(() => !Directory.Exists("/proc/" + pid));
        }
    }
}
