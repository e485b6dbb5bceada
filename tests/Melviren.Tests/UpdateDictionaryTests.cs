/*
 * Tests the dictionary updater by running its Main entry point over sample assemblies, C++ sources
 * and XML lists, then reading the written .ts files back with Dictionary. The arguments are the
 * language directory, the dictionary name and the inputs. In a fresh directory the tests expect
 * new en-us and mu-mo files. Where a language folder already holds the dictionary, they expect
 * only that file to be updated. Other tests drive ScanCppSource, MoreTranslatables, the Dictionary
 * reader and writer, and DictUpdateManager directly.
 */
using System;
using System.IO;
using System.Linq;
using Melviren.UpdateDictionary;
using Melviren.UpdateDictionary.AssemblyScan;
using Xunit;

namespace Melviren.Tests
{
    public class UpdateDictionaryTests
    {
        static int Update(out string output, params string[] args)
        {
            return Run.Main(typeof(FindDictStrings).Assembly, out output, args);
        }

        static Dictionary Read(string file)
        {
            // The reader is disposed as soon as the constructor returns, so the Dictionary must
            // read everything it needs inside it.
            using (TextReader reader = new StreamReader(file))
            {
                return new Dictionary(reader);
            }
        }

        static DictEntry Find(Dictionary dict, string context, string source)
        {
            // FirstOrDefault gives null when no entry matches, which the NotNull and Null checks
            // below rely on.
            return dict.FirstOrDefault(e => e.Context == context && e.Source == source);
        }

        [Fact]
        public void CollectsStringsFromAssemblies()
        {
            string dir = Run.NewDir(), output;
            // Exit code 1 reports the failure in Broken.Bad, yet the dictionary is still written.
            // A .ts file given as an assembly is skipped with a message.
            Assert.Equal(1, Update(out output, dir, "Sample", Run.Sample("SampleAssembly.dll"), Run.Sample("Samples/Sample.ts")));
            Assert.Contains("Error scanning method SampleAssembly.Broken.Bad", output);
            Assert.Contains("Skipping assembly " + Run.Sample("Samples/Sample.ts"), output);

            Dictionary dict = Read(Path.Combine(dir, "en-us/Sample.ts"));
            foreach (string text in new[] { "else branch", "in catch", "in finally", "kept in a fifth local", "marked text" })
                Assert.NotNull(Find(dict, "SampleAssembly.Messages", text));
            Assert.Equal("a comment", Find(dict, "SampleAssembly.Messages", "commented text").Comment);
            foreach (string text in new[] { "Edit", "File", "Recent", "Run command", "Save all", "Saves every file", "Zoom levels", "Width", "Size", "Narrow", "Wide" })
                Assert.NotNull(Find(dict, "SampleAssembly.Operations", text));
            Assert.Equal("menu verb", Find(dict, "SampleAssembly.Operations", "Open file").Comment);
            // The Color context is expected to hold exactly these three sources, in this order.
            Assert.Equal(new[] { "Color", "Green", "Red" }, dict.Where(e => e.Context == "SampleAssembly.Color").Select(e => e.Source));
        }

        [Fact]
        public void CollectsFormatMessagesFromCppSources()
        {
            string dir = Run.NewDir(), output;
            // Given a directory, the program scans the C++ sources in it, using the file name as
            // context, so a header and its source file keep separate contexts.
            Assert.Equal(0, Update(out output, dir, "Cpp", Run.Sample("Samples/cpp")));

            Dictionary dict = Read(Path.Combine(dir, "en-us/Cpp.ts"));
            // Sorting the joined strings makes the check independent of the order in which files
            // are read.
            Assert.Equal(new[] { "dialog.cpp: Dialog title", "dialog.cpp: Showing the items", "dialog.h: Header title" },
                dict.Select(e => e.Context + ": " + e.Source).OrderBy(s => s));
        }

        [Fact]
        public void ScanCppSourceRefusesAnythingButStringsInTheMacro()
        {
            ScanCppSource scanner = new ScanCppSource(new FindDictStrings());
            // A macro argument that is not a string literal is refused with an ArgumentException
            // naming the line the macro is on.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => scanner.Scan("int a;\nx = MelvirenFormatMsg(\"a\", count);", "f.cpp"));
            Assert.Contains("line 2", ex.Message);
            ex = Assert.Throws<ArgumentException>(() => scanner.Scan("s = \"a\\\nb\";\nx = MelvirenFormatMsg(\"a\", count);", "f.cpp"));
            Assert.Contains("line 3", ex.Message);
            // A macro name without an argument list, and one whose first argument is not a string,
            // are refused too.
            Assert.Throws<ArgumentException>(() => scanner.Scan("MelvirenFormatMsg;", "f.cpp"));
            Assert.Throws<ArgumentException>(() => scanner.Scan("MelvirenFormatMsg(count)", "f.cpp"));
        }

        [Fact]
        public void ReadsMoreTranslatablesFiles()
        {
            string dir = Run.NewDir(), output;
            Assert.Equal(0, Update(out output, dir, "More", Run.Sample("Samples/MoreTranslatables.xml")));

            Dictionary dict = Read(Path.Combine(dir, "en-us/More.ts"));
            Assert.Equal("extra comment", Find(dict, "Extra.Context", "Extra text").Comment);
            Assert.Equal(new[] { "Shared.Two" }, Find(dict, "Shared.One", "Shared text").AdditionalContexts);

            string withTranslation = "<TS><context><name>C</name><message><source>S</source><translation>T</translation></message></context></TS>";
            // A list of extra translatables may not carry a translation, and reading one that does
            // is expected to throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new MoreTranslatables(new FindDictStrings()).ReadFromText(new StringReader(withTranslation)));
        }

        [Fact]
        public void UpdatesAnExistingDictionary()
        {
            string dir = Run.NewDir(), output;
            Directory.CreateDirectory(Path.Combine(dir, "de"));
            // With the dictionary already present under de, the update changes that file and
            // creates no en-us one.
            File.Copy(Run.Sample("Samples/Sample.ts"), Path.Combine(dir, "de/Sample.ts"));
            Assert.Equal(0, Update(out output, dir, "Sample", Run.Sample("Samples/MoreTranslatables.xml")));
            Assert.False(File.Exists(Path.Combine(dir, "en-us/Sample.ts")));

            Dictionary dict = Read(Path.Combine(dir, "de/Sample.ts"));
            // An entry the inputs no longer produce is kept as Obsolete, while "Gone draft" is
            // expected to vanish entirely.
            Assert.Equal(TranslationType.Obsolete, Find(dict, "Extra.Context", "Gone text").Type);
            Assert.Null(Find(dict, "Extra.Context", "Gone draft"));
            DictEntry awoken = Find(dict, "Extra.Context", "Extra text");
            // An entry found again in the inputs comes back as Unfinished and takes its comment
            // from the XML.
            Assert.Equal(TranslationType.Unfinished, awoken.Type);
            Assert.Equal("extra comment", awoken.Comment);
            DictEntry merged = Find(dict, "Shared.One", "Shared text");
            Assert.Equal(new[] { "Shared.Two" }, merged.AdditionalContexts);
            // Merging the additional context keeps the existing translation, and three entries
            // remain in all.
            Assert.Equal("Geteilt", merged.Translation);
            Assert.Equal(3, dict.Count);
        }

        [Fact]
        public void CreatesEnglishAndMotorheadDictionaries()
        {
            string dir = Run.NewDir(), output;
            Assert.Equal(0, Update(out output, dir, "New", Run.Sample("Samples/MoreTranslatables.xml")));

            Assert.Equal("Extra text", Find(Read(Path.Combine(dir, "en-us/New.ts")), "Extra.Context", "Extra text").Translation);
            DictEntry motorhead = Find(Read(Path.Combine(dir, "mu-mo/New.ts")), "Extra.Context", "Extra text");
            // en-us gets the source text itself as translation, while mu-mo gets the source with
            // accented letters, marked Unfinished and with its comment typed as from code.
            Assert.Equal("Ëẍẗrä ẗëẍẗ", motorhead.Translation);
            Assert.Equal(TranslationType.Unfinished, motorhead.Type);
            Assert.Equal(CommentType.FromCode, motorhead.CommentType);
        }

        [Fact]
        public void AnswersItsArguments()
        {
            string output, dir = Run.NewDir();
            // With no arguments or with help, the usage text is printed and the exit code is 0. A
            // language directory that does not exist gives 2.
            Assert.Equal(0, Update(out output));
            Assert.StartsWith("UpdateDictionary <Language-dir>", output);
            Assert.Equal(0, Update(out output, "help"));
            Assert.Equal(2, Update(out output, Path.Combine(dir, "missing"), "X"));
            Assert.Contains("is not a directory", output);

            // Under the root named by this variable, the tests expect Framework/bin/Linux64 and
            // the add-in bin/Linux64 folders in ReflectionHelpers.DefaultSearchPaths. The
            // framework folder is expected even though it is never created.
            Environment.SetEnvironmentVariable("AWP_ROOTDV_DEV", dir);
            Directory.CreateDirectory(Path.Combine(dir, "Addins/Tool/bin/Linux64"));
            try
            {
                // A wildcard in the input name is expanded, so More*.xml reaches
                // MoreTranslatables.xml.
                Assert.Equal(0, Update(out output, dir, "Wild", Run.Sample("Samples/More*.xml")));
            }
            finally
            {
                // The variable is cleared in finally so it does not carry into other tests, while
                // the search paths it added stay for the checks below.
                Environment.SetEnvironmentVariable("AWP_ROOTDV_DEV", null);
            }
            Assert.NotNull(Find(Read(Path.Combine(dir, "en-us/Wild.ts")), "Extra.Context", "Extra text"));
            Assert.Contains(Path.Combine(dir, "Framework/bin/Linux64"), ReflectionHelpers.DefaultSearchPaths);
            Assert.Contains(Path.Combine(dir, "Addins/Tool/bin/Linux64"), ReflectionHelpers.DefaultSearchPaths);
        }

        [Fact]
        public void DictionaryReadsBackWhatItWrites()
        {
            Dictionary dict = Read(Run.Sample("Samples/Sample.ts"));
            // The added entry sets an additional context, a translation and a manual comment, so
            // those fields are written and read back too.
            dict.Add(new DictEntry("Multi.A", "new", new System.Collections.Generic.List<string> { "Multi.B" }) { Translation = "neu", Comment = "by hand", CommentType = CommentType.Manual });
            StringWriter text = new StringWriter();
            dict.WriteTo(text);

            Dictionary again = new Dictionary(new StringReader(text.ToString()));
            // Describe joins every compared field, so entries must come back in the same order
            // with equal values.
            Assert.Equal(dict.Select(Describe), again.Select(Describe));
        }

        static string Describe(DictEntry e)
        {
            return string.Join("|", e.Context, string.Join(",", e.AdditionalContexts), e.Source, e.Translation, e.Type, e.Comment, e.CommentType);
        }

        [Fact]
        public void UpdateKeepsManualCommentsAndRefusesConflictingMerges()
        {
            Dictionary dict = new Dictionary();
            dict.Add(new DictEntry("C", "manual", "x", TranslationType.Normal) { Comment = "mine", CommentType = CommentType.Manual });
            DictUpdateManager updater = new DictUpdateManager(dict);
            // A manual comment is expected to survive an update that brings a comment from code
            // for the same entry.
            updater.AddString(new DictEntry(new Entry("manual", "C", "from code")));
            updater.ApplyChanges();
            Assert.Equal("mine", dict[0].Comment);

            dict.Add(new DictEntry("C", "shared", "eins", TranslationType.Normal));
            updater = new DictUpdateManager(dict);
            // Adding context D to the existing shared entry while bringing a different translation
            // is expected to make ApplyChanges throw InvalidOperationException.
            updater.AddString(new DictEntry(new Entry("shared", "C", null) { AdditionalContexts = { "D" } }) { Translation = "zwei" });
            Assert.Throws<InvalidOperationException>(() => updater.ApplyChanges());
        }
    }
}
