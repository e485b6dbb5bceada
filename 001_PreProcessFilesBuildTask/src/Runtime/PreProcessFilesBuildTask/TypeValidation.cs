/*
 * Runs a native check shipped as an embedded resource. The constructor copies the resource to a
 * randomly named temp file. Register compiles an in-memory class whose P/Invoke method Validate is
 * bound to that file, calls it, and returns its boolean and the message it wrote. When the domain
 * unloads, the handler frees the loaded module and deletes the file; _libraryName is the state all
 * three steps share.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Microsoft.CSharp;


namespace Melviren.PreProcessFilesBuildTask {
    internal class TypeValidation : ICustomTypeHandler
    {
        /// <summary>
        /// Both names must match the generated source and the lookups in Register; because no
        /// EntryPoint is given, the native export must also be named Validate.
        /// </summary>
        const string typeName = "InternalValidator";
        const string methodName = "Validate";

        /// <summary>
        /// Full temp path of the extracted library, fixed for the life of the instance.
        /// </summary>
        private string _libraryName;

        #region FreeLibrary
        /// <summary>
        /// Called only from the unload handler, to release the module before its file is deleted.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool FreeLibrary(IntPtr hModule);
        #endregion

        /// <summary>
        /// Each instance extracts its own copy of the library, and cleanup is tied to the unloading
        /// of the domain the instance was created in.
        /// </summary>
        public TypeValidation()
        {
            _libraryName = GenerateLibrary();
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
        }

        private void CurrentDomain_DomainUnload(object sender,EventArgs e)
        {
            Process thisProcess = Process.GetCurrentProcess();
            // Looks for the module whose path exactly equals _libraryName. If Register was never
            // called, nothing matches and no handle is freed, but the file is still deleted.
            foreach (ProcessModule proccessModule in thisProcess.Modules)
            {
                if (proccessModule.FileName != _libraryName) continue;
                FreeLibrary(proccessModule.BaseAddress);
                break;
            }
            File.Delete(_libraryName);
        }

        public bool Register(out string message)
        {
            string libraryName = _libraryName;
            Assembly assembly = ValidationGenerator(libraryName);
            // Passing true makes a missing type throw instead of returning null.
            Type helperType = assembly.GetType(string.Format("{0}.{1}", typeof(TypeValidation).Namespace, typeName), true);
            MethodInfo buildmessageMethod = helperType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);

            // Through the [In, Out] marshaling, the capacity of 2048 sets the size of the buffer
            // the native call can write its message into.
            var messageBuilder = new StringBuilder(2048);
            bool result = (bool)buildmessageMethod.Invoke(null, new object[] { messageBuilder });
            message = messageBuilder.ToString();

            return result;
        }

        private bool IsUnix()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        private string GenerateLibrary()
        {
            //Create random name for the dynamic link library
            string dllName = Guid.NewGuid().ToString();
            // For example, a GUID g becomes libg.so on Unix and g.dll elsewhere, and the name is
            // then placed in the temp directory.
            dllName = IsUnix() ? string.Format("lib{0}.so", dllName) : dllName + ".dll";
            dllName = Path.Combine(Path.GetTempPath(), dllName);

            Assembly assembly = typeof(TypeValidation).Assembly;
            string[] resources = assembly.GetManifestResourceNames();
            // Only the first resource name is used; if there are none, the constructor throws.
            if (resources.Length > 0)
            {
                //Read from the embedded resource stream, so it can loaded into the AppDomain and we will still be able to clean up
                Stream resourceStream = assembly.GetManifestResourceStream(resources[0]);
                var outputStream = new FileStream(dllName, FileMode.Create, FileAccess.ReadWrite);
                resourceStream.CopyTo(outputStream);
                resourceStream.Close();
                outputStream.Flush();
                outputStream.Close();
            }
            else
                throw new Exception("Failure accessing resource stream");
            return dllName;
        }

        /// <summary>
        /// This will generate a code dom assembly that has the 'InternalValidator' type in it
        /// This type will P/Invoke into the unmanaged Dll
        /// </summary>
        /// <param name="libraryName">The required library name used by unmanaged code</param>
        /// <returns>A compiled assembly the contains the InternalValidator Type containing references to the unmanaged code</returns>
        private Assembly ValidationGenerator(string libraryName)
        {
            var csProvider = new CSharpCodeProvider();
            CodeDomProvider.CreateProvider("CSharp");
            var unit = new CodeCompileUnit();
            var testNameSpace = new CodeNamespace(typeof(TypeValidation).Namespace);
            testNameSpace.Imports.Add(new CodeNamespaceImport("System"));
            testNameSpace.Imports.Add(new CodeNamespaceImport("System.Runtime.InteropServices"));
            testNameSpace.Imports.Add(new CodeNamespaceImport("System.Text"));
            unit.Namespaces.Add(testNameSpace);


            var type = new CodeTypeDeclaration(typeName);
            type.Attributes = MemberAttributes.Public;
            testNameSpace.Types.Add(type);
                        
            var sb = new StringBuilder();
            // A verbatim literal keeps the backslashes of a Windows temp path as they are; the
            // generated member reads, for example, [DllImport(@"/tmp/libg.so")] public static
            // extern bool Validate([In, Out] StringBuilder message);
            sb.AppendLine("[DllImport(@\"" + libraryName + "\")]");
            sb.AppendLine(string. Format ("public static extern bool {0}([In, Out] StringBuilder message);", methodName));

            var methodSnippet = new CodeSnippetTypeMember(sb.ToString());
            type.Members.Add(methodSnippet);

            var cp = new CompilerParameters();
            // The assembly is compiled in memory, so no managed file is left behind to clean up.
            cp.GenerateInMemory = true;
            return csProvider.CompileAssemblyFromDom(cp, unit).CompiledAssembly;
        }
    }
}
