/*
 * Tests the assembly scanner and the IL interpreter against sample assemblies that sit next to the
 * test binary. RecordingVisitor turns each ScanAssembly callback into a short sentence, so a test
 * can compare the collected list with expected strings. It can also skip one type by name and
 * throw inside one named method. ConstantFirstArguments runs the interpreter over one method body
 * and keeps the first argument of each call to a type named Message. The last test changes the
 * working directory, restoring it in a finally block, and clears
 * ReflectionHelpers.DefaultSearchPaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melviren.UpdateDictionary.AssemblyScan;
using Mono.Cecil;
using Xunit;

namespace Melviren.Tests
{
    public class AssemblyScanTests
    {
        /// <summary>
        /// Each override writes a sentence from the names it was given, and the expected strings in
        /// the tests are built in exactly these forms, so changing a format here means changing
        /// those expectations too.
        /// </summary>
        class RecordingVisitor : ReferenceVisitorBase
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// IgnoreType compares against this name; left null, it matches no non-null type name,
            /// so nothing is skipped.
            /// </summary>
            public string Ignored;
            /// <summary>
            /// Name of a method in which OnMethodCall throws, so a test can see the scan carry on
            /// past one failing method.
            /// </summary>
            public string FailIn;

            public override bool IgnoreType(string type) { return type == Ignored; }
            public override void OnMethodCall(MethodDefinition fromMethod, MethodReference toMethod, string context)
            {
                if (fromMethod.Name == FailIn)
                    throw new InvalidOperationException("failing on purpose");
                // The context passed in is, in the expected results, the full name of the calling
                // type, as in "SampleAssembly.Square calls Square.Area".
                Calls.Add(context + " calls " + toMethod.DeclaringType.Name + "." + toMethod.Name);
            }
            public override void OnInterfaceImplentation(TypeDefinition fromType, TypeReference toType) { Calls.Add(fromType.Name + " implements " + toType.Name); }
            public override void OnBaseType(TypeDefinition fromType, TypeReference toType) { Calls.Add(fromType.Name + " derives from " + toType.Name); }
            public override void OnBaseMember(TypeDefinition fromType, TypeReference baseType, IMemberDefinition member) { Calls.Add(fromType.Name + " overrides " + baseType.Name + "." + member.Name); }
            public override void OnMemberOfType(TypeDefinition fromType, IMemberDefinition member, TypeReference toType) { Calls.Add(member.Name + " is " + toType.Name); }
            public override void OnClassAttribute(TypeDefinition fromType, CustomAttribute attributeObj, string context) { Calls.Add(context + " has " + attributeObj.AttributeType.Name); }
            public override void OnMemberAttribute(TypeDefinition fromType, IMemberDefinition fromMemember, CustomAttribute attrObj, string context) { Calls.Add(fromMemember.Name + " has " + attrObj.AttributeType.Name); }
            public override void OnCatchOfType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType) { Calls.Add(fromMethod.Name + " catches " + toType.Name); }
            public override void OnFieldReference(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType, FieldReference toField, bool isSet)
            {
                Calls.Add(fromMethod.Name + (isSet ? " writes " : " reads ") + toType.Name + "." + toField.Name);
            }
        }

        /// <summary>
        /// Opens SampleAssembly.dll on each call and interprets the first method of that name in
        /// the named type. It collects the first argument of every reported call to a type named
        /// Message, in the order the interpreter reports them. String pieces are kept as their text
        /// and other pieces as their ToString.
        /// </summary>
        static List<string> ConstantFirstArguments(string type, string method)
        {
            AssemblyDefinition assembly = ReflectionHelpers.OpenAssembly(Run.Sample("SampleAssembly.dll"));
            // First throws when the type has no method of that name, so a misspelt method name
            // fails the test at once.
            MethodDefinition body = assembly.MainModule.GetType(type).Methods.First(m => m.Name == method);
            List<string> found = new List<string>();
            IlInterpreter interpreter = new IlInterpreter();
            // Calls with no arguments give a null first piece and are passed over, as are calls to
            // any type not named Message.
            interpreter.OnMethodCall += (called, args) =>
            {
                DataPiece first = args.FirstOrDefault();
                if (called.DeclaringType.Name == "Message" && first != null)
                    found.Add(first.Type == DataPiece.DataType.String ? first.AsString : first.ToString());
            };
            interpreter.Execute(body.Body);
            return found;
        }

        [Fact]
        public void ScanTellsTheVisitorOfEachReference()
        {
            RecordingVisitor visitor = new RecordingVisitor();
            // Scan is expected to return true when nothing fails. The other tests show it
            // returning false after a visitor throws or after a reference cannot be resolved.
            Assert.True(new ScanAssembly(visitor).Scan(Run.Sample("SampleAssembly.dll")));

            string[] expected =
            {
                "Square derives from ShapeBase", "Square implements IShape", "SampleAssembly.Square has SampleAttribute",
                "Side has SampleAttribute", "Side is Int32", "Square overrides ShapeBase.Describe",
                "Area writes Square.Side", "Area reads Square.Side", "Area catches OverflowException",
                "SampleAssembly.Square calls ShapeBase.Describe", "SampleAssembly.Square calls Square.Area"
            };
            // Except yields the expected sentences missing from the recorded ones. The check
            // therefore needs each expected sentence at least once and allows any further calls.
            Assert.Empty(expected.Except(visitor.Calls));
        }

        [Fact]
        public void IgnoredTypesAreSkippedAndAFailingMethodIsPassedOver()
        {
            RecordingVisitor visitor = new RecordingVisitor { Ignored = "Square", FailIn = "Branches" };
            // With Square ignored and OnMethodCall throwing for Branches, Scan reports failure but
            // still visits the other types, as the Contains checks below show.
            Assert.False(new ScanAssembly(visitor).Scan(Run.Sample("SampleAssembly.dll")));

            // No recorded sentence may name Square at all, neither as the scanned type nor as the
            // target of a reference.
            Assert.DoesNotContain(visitor.Calls, c => c.Contains("Square"));
            Assert.Contains("SampleAssembly.Messages calls Message.Format", visitor.Calls);
            Assert.Contains("ShapeBase derives from Object", visitor.Calls);
        }

        [Fact]
        public void InterpreterFindsTheArgumentsOfCallsOnEveryPath()
        {
            // Branches holds constant messages on both arms of conditions, in switch cases, loops
            // and try, catch and finally blocks. Finding every one shows the interpreter follows
            // each path rather than one straight run.
            List<string> found = ConstantFirstArguments("SampleAssembly.Messages", "Branches");

            string[] expected =
            {
                "if branch", "else branch", "true choice", "false choice", "in loop", "case one", "case two", "default case",
                "in try {0}", "in catch", "kept for the catch", "in finally", "set in the try", "kept in a fifth local", "a comment", "another comment"
            };
            Assert.Empty(expected.Except(found));
            // The loop's message must be reported exactly once, so revisiting a loop may not
            // report its call a second time.
            Assert.Single(found, "in loop");
        }

        [Fact]
        public void InterpreterLeavesAnEndlessLoop()
        {
            // Distinct drops repeats, so the check needs only that the loop's message comes first
            // and the one after it is reached. That shows the interpreter leaves a loop with no
            // exit instead of running forever.
            Assert.Equal(new[] { "forever", "after forever" }, ConstantFirstArguments("SampleAssembly.Messages", "Forever").Distinct());
        }

        [Fact]
        public void OpenAssemblyResolvesReferencesFromTheDefaultSearchPaths()
        {
            // The add-in and its framework go to separate fresh directories, so the framework
            // resolves only once its directory is added to the search paths.
            string addinDir = Run.NewDir(), frameworkDir = Run.NewDir();
            File.Copy(Run.Sample("SampleAddin.dll"), Path.Combine(addinDir, "SampleAddin.dll"));
            File.Copy(Run.Sample("SampleFramework.dll"), Path.Combine(frameworkDir, "SampleFramework.dll"));
            // The lambda calls OpenAssembly on each run, so the two calls below work against
            // different search paths.
            Func<TypeDefinition> canvas = () => ReflectionHelpers.OpenAssembly(Path.Combine(addinDir, "SampleAddin.dll"))
                .MainModule.GetTypeReferences().First(t => t.Name == "Canvas").Resolve();

            string cwd = Environment.CurrentDirectory;
            // With the working directory on the add-in folder and the search paths emptied,
            // resolving Canvas is expected to throw AssemblyResolutionException.
            Environment.CurrentDirectory = addinDir;
            ReflectionHelpers.DefaultSearchPaths.Clear();
            try
            {
                Assert.Throws<AssemblyResolutionException>(() => canvas());
                RecordingVisitor visitor = new RecordingVisitor();
                // Even while the framework cannot be resolved, the scan still reports the call
                // into Canvas from the reference alone, but it returns false.
                Assert.False(new ScanAssembly(visitor).Scan(Path.Combine(addinDir, "SampleAddin.dll")));
                Assert.Contains("SampleAddin.Sketch calls Canvas.get_Name", visitor.Calls);
                ReflectionHelpers.DefaultSearchPaths.Add(frameworkDir);
                Assert.Equal("SampleFramework.Canvas", canvas().FullName);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // FindDefForSystemType is expected to turn a runtime Type into the Cecil definition
            // with the same full name.
            Assert.Equal("SampleFramework.Canvas", ReflectionHelpers.FindDefForSystemType(typeof(SampleFramework.Canvas)).FullName);
        }
    }
}
