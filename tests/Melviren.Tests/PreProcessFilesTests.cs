/*
 * Tests the pre-processing build task end to end under xbuild, the message formatting of
 * FormattedMessageReporterBase, and loading generator classes through RunInOtherDomain.
 * CollectingReporter keeps each formatted message text and drops its category, so tests compare
 * only the text. Generators are named by assembly file and class name. The tests expect a list of
 * created files back, or for a class that cannot be loaded, a TypeLoadException naming both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melviren.PreProcessFilesBuildTask;
using PreProcessFilesBuildTask;
using Xunit;

namespace Melviren.Tests
{
    public class PreProcessFilesTests
    {
        class CollectingReporter : FormattedMessageReporterBase
        {
            public readonly List<string> Messages = new List<string>();

            /// <summary>
            /// The category is dropped here because it already appears inside the formatted text,
            /// as the expected strings below show.
            /// </summary>
            protected override void Report(MessageCategory category, string message)
            {
                Messages.Add(message);
            }
        }

        [Fact]
        public void XbuildRunsTheGeneratorThroughTheTask()
        {
            string dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "first.txt"), "one\nTODO check this\n");
            File.WriteAllText(Path.Combine(dir, "second.txt"), "two\n");
            // TaskDir points the sample project at the built task in BinDir, and InputDir at the
            // folder holding the two text files above.
            string args = string.Format("\"{0}\" /p:TaskDir={1}/ /p:InputDir={2}", Run.Sample("Samples/Generate.proj"), Run.BinDir, dir);

            string output;
            // The output is passed as the assertion message, so a failed build shows xbuild's log.
            Assert.True(Run.Process("xbuild", args, out output) == 0, output);
            Assert.Contains("first.txt(2,1): warning GEN001: TODO check this in Sample", output);
            Assert.Contains("Example.HeaderGenerator created 2 additional source files.", output);
            // Only the line starting at "Created: " is searched, so both generated files must be
            // listed on that one line.
            string created = output.Substring(output.IndexOf("Created: "));
            Assert.Contains(dir + "/out/first.g.cs", created.Substring(0, created.IndexOf('\n')));
            Assert.Contains(dir + "/out/second.g.cs", created.Substring(0, created.IndexOf('\n')));
            Assert.StartsWith("// generated from", File.ReadAllText(Path.Combine(dir, "out/second.g.cs")));

            File.WriteAllText(Path.Combine(dir, "third.txt"), "ERROR broken\n");
            Assert.NotEqual(0, Run.Process("xbuild", args, out output));
            Assert.Contains("third.txt(1,1): error GEN002: ERROR broken", output);
        }

        [Fact]
        public void FormattedMessagesNameFileLineAndCategory()
        {
            CollectingReporter reporter = new CollectingReporter();
            reporter.FileMessage(MessageCategory.Warning, "gen", "a.cs", 3, 4, "X1", "bad {0}", "thing");
            // A null column drops the column from the location, giving "a.cs(3)" instead of
            // "a.cs(3,4)".
            reporter.FileMessage(MessageCategory.Info, "gen", "a.cs", 3, null, "X2", "line only");
            // BuildMessage takes no line, so the origin stands where the file location would.
            reporter.BuildMessage(MessageCategory.Error, "gen", "origin", "X3", "{0} failed", "all");

            Assert.Equal(new[] { "a.cs(3,4) : gen warning X1 : bad thing", "a.cs(3) : gen info X2 : line only", "origin : gen error X3 : all failed" },
                reporter.Messages);
        }

        [Fact]
        public void GeneratorsReachedByMethodNameGetALogHandlerOnlyWithALoggerType()
        {
            string dir = Run.NewDir();
            CollectingReporter reporter = new CollectingReporter();
            List<string> inputs = new List<string> { "a.txt", "b.txt" };

            // The plain generator writes one file named after its class into the output folder,
            // listing the inputs, and reports nothing.
            List<string> created = RunInOtherDomain.Run("SampleGenerator.dll", "SampleGenerator.PlainGenerator", inputs, dir, new BuildConfigInfo("P"), reporter);
            Assert.Equal(new[] { Path.Combine(dir, "SampleGenerator.PlainGenerator.txt") }, created);
            Assert.Equal(inputs, File.ReadAllLines(created[0]));
            Assert.Empty(reporter.Messages);

            // The logging generator returns its inputs as its created list and reports one
            // warning. The double space stands where the tool name goes in "origin : gen error
            // X3", so that part is empty here.
            created = RunInOtherDomain.Run(Run.Sample("SampleLoggerGenerator.dll"), "SampleLoggerGenerator.LoggingGenerator", inputs, dir, new BuildConfigInfo("P"), reporter);
            Assert.Equal(inputs, created);
            Assert.Equal(new[] { "SampleLoggerGenerator.LoggingGenerator :  warning ALB007 : SampleLoggerGenerator.LoggingGenerator got 2 inputs" }, reporter.Messages);
        }

        [Fact]
        public void AClassThatCannotBeLoadedFailsWithItsName()
        {
            // Loading a class the assembly lacks is expected to throw a TypeLoadException whose
            // message names both the class and the assembly file.
            TypeLoadException ex = Assert.Throws<TypeLoadException>(() =>
                RunInOtherDomain.Run("SampleGenerator.dll", "SampleGenerator.Missing", new List<string>(), Run.NewDir(), new BuildConfigInfo("P"), new CollectingReporter()));
            Assert.StartsWith("Error loading PreProcessor plugin SampleGenerator.Missing from SampleGenerator.dll", ex.Message);
        }
    }
}
