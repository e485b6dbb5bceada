/*
 * Helpers shared by all test classes: paths to files beside the test assembly, fresh temp
 * directories, and two ways to run a program. A program runs either by invoking its entry point
 * in-process with console output captured, or as a child process whose standard output is read.
 * Parallel test runs are turned off for the whole assembly, since Console.SetOut, the working
 * directory and environment variables are process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melviren.Tests
{
    // Starts programs the way their users do, and gives test folders.
    static class Run
    {
        public static readonly string BinDir = Path.GetDirectoryName(typeof(Run).Assembly.Location);

        public static string Sample(string name)
        {
            return Path.Combine(BinDir, name);
        }

        public static string NewDir()
        {
            // The GUID in N form makes each directory name unique across tests and runs.
            string dir = Path.Combine(Path.GetTempPath(), "melviren-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Calls the program's Main with its output captured.
        public static int Main(Assembly program, out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // The arguments go in as Main's single string[] parameter, and the cast to int
                // needs a Main that returns int.
                return (int)program.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // The console is restored and output filled even when Main throws, so later tests
                // write to the real console again.
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        public static int Process(string file, string arguments, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = System.Diagnostics.Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
