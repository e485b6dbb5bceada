/*
 * Runs the SDK usage checker through its Main entry point and asks SupportLevelProvider directly
 * for the levels of framework types and members. InstallDir builds an install folder holding
 * SampleFramework.dll and a text file that is not an assembly. Provider registers
 * SampleFramework.dll and SampleFrameworkExtension.dll and wraps them in a provider. Check returns
 * Main's exit code and console output: 0 when nothing is reported, 1 when uses beyond the allowed
 * level are listed, 2 when the arguments are refused.
 */
using System.IO;
using Melviren.CheckSdkUsage;
using Mono.Cecil;
using SampleFramework;
using Xunit;

namespace Melviren.Tests
{
    public class CheckSdkUsageTests
    {
        static string InstallDir()
        {
            string dir = Run.NewDir();
            File.Copy(Run.Sample("SampleFramework.dll"), Path.Combine(dir, "SampleFramework.dll"));
            // A non-assembly file sits in the install folder, yet the tests using it still expect
            // exit codes 0 and 1, not 2.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "not an assembly");
            return dir;
        }

        static int Check(out string output, params string[] args)
        {
            return Run.Main(typeof(SupportLevelProvider).Assembly, out output, args);
        }

        static SupportLevelProvider Provider()
        {
            LoadFrameworkTypesFromInstall framework = new LoadFrameworkTypesFromInstall();
            framework.Register(Run.Sample("SampleFramework.dll"));
            framework.Register(Run.Sample("SampleFrameworkExtension.dll"));
            return new SupportLevelProvider(framework);
        }

        [Fact]
        public void ReportsEachUseBeyondTheAllowedLevel()
        {
            string output;
            string install = "/install:" + InstallDir();
            // Each reported line names caller, callee and the callee's level in parentheses. Draw
            // is absent because it is an Sdk member, as SupportLevelOfReflectionMembers asserts.
            Assert.Equal(1, Check(out output, install, Run.Sample("SampleAddin.dll")));
            Assert.Contains("SampleAddin.Tool.Run calls SampleFramework.Canvas.Debug (MelmedexInternal)", output);
            Assert.Contains("SampleAddin.Tool.Run calls SampleFramework.Plain.Run (FrameworkInternal)", output);
            Assert.Contains("SampleAddin.Tool.Run calls SampleFramework.Internal.Secret.Peek (FrameworkInternal)", output);
            Assert.DoesNotContain("Draw", output);

            // With the extra switch, the Canvas.Debug line drops out while the FrameworkInternal
            // Secret.Peek stays, so the exit code is still 1.
            Assert.Equal(1, Check(out output, install, "/ansysinternal", Run.Sample("SampleAddin.dll")));
            Assert.DoesNotContain("Canvas.Debug", output);
            Assert.Contains("Secret.Peek", output);

            TypeDefinition shape = AssemblyDefinition.ReadAssembly(Run.Sample("SampleAssembly.dll")).MainModule.GetType("SampleAssembly.IShape");
            // For the IShape interface and the Canvas type name, GetDebugInfoForType is expected
            // to give a null document.
            Assert.Null(new DebugHelper(Run.Sample("SampleAssembly.dll")).GetDebugInfoForType(shape, "SampleFramework.Canvas").document);
        }

        [Fact]
        public void AnAddinUsingOnlyTheSdkPassesAndMissingArgumentsAreRefused()
        {
            string output;
            Assert.Equal(0, Check(out output, "/install:" + InstallDir(), Run.Sample("SampleSdkAddin.dll")));
            // Without /install the arguments are refused with 2, and so are two assemblies at
            // once, even with /install.
            Assert.Equal(2, Check(out output, Run.Sample("SampleSdkAddin.dll")));
            Assert.Equal(2, Check(out output, "/install:x", "a.dll", "b.dll"));
        }

        [Fact]
        public void SupportLevelOfReflectionMembers()
        {
            SupportLevelProvider provider = Provider();
            Assert.Equal(SupportLevel.MelmedexInternal, provider.MemberSupportLevel(typeof(Canvas).GetMethod("Debug")));
            Assert.Equal(SupportLevel.Sdk, provider.MemberSupportLevel(typeof(Canvas).GetMethod("Draw")));
            Assert.Equal(SupportLevel.MelmedexInternal, provider.MemberSupportLevel(typeof(Canvas).GetField("Hidden")));
            Assert.Equal(SupportLevel.Sdk, provider.MemberSupportLevel(typeof(Canvas).GetProperty("Name")));
            Assert.Equal(SupportLevel.MelmedexInternal, provider.MemberSupportLevel(typeof(Canvas).GetEvent("Changed")));
            // The constructor taking an int is FrameworkInternal, while looking up ".ctor" by name
            // in the next test gives Sdk, so the reflection overload must match the exact
            // constructor.
            Assert.Equal(SupportLevel.FrameworkInternal, provider.MemberSupportLevel(typeof(Canvas).GetConstructor(new[] { typeof(int) })));
        }

        [Fact]
        public void MembersCombineWithTheirTypeAccessorsWithTheirPropertyAndCtorTakesTheFirst()
        {
            SupportLevelProvider provider = Provider();
            Assert.Equal(SupportLevel.MelmedexInternal, provider.MemberSupportLevel("SampleFramework.Tools", "Go"));
            // Plain and Brush are checked as whole types. Secret is looked up with its namespace
            // and name passed separately.
            Assert.Equal(SupportLevel.FrameworkInternal, provider.TypeSupportLevel("SampleFramework.Plain"));
            Assert.Equal(SupportLevel.FrameworkInternal, provider.TypeSupportLevel("SampleFramework.Brush"));
            Assert.Equal(SupportLevel.FrameworkInternal, provider.TypeSupportLevel("SampleFramework.Internal", "Secret"));
            // Accessors are looked up by their compiled names and match the reflection results
            // above: get_Name agrees with the Name property (Sdk), and add_Changed with the
            // Changed event.
            Assert.Equal(SupportLevel.Sdk, provider.MemberSupportLevel("SampleFramework.Canvas", "get_Name"));
            Assert.Equal(SupportLevel.MelmedexInternal, provider.MemberSupportLevel("SampleFramework.Canvas", "add_Changed"));
            Assert.Equal(SupportLevel.Sdk, provider.MemberSupportLevel("SampleFramework.Canvas", ".ctor"));
        }
    }
}
