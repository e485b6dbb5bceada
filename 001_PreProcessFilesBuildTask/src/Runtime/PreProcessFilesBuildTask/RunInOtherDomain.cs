using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;

using Melviren.PreProcessFilesBuildTask;


namespace PreProcessFilesBuildTask
{

    /// <summary>
    /// MarshalByRefObject, so an instance created in the new domain is used through a proxy and the
    /// plugin assembly loads there.
    /// </summary>
    public class RunInOtherDomain : MarshalByRefObject
    {
		/// <summary> Run the pre-processor in another application domain so that it can be removed correctly after the pre-processing operation (and the file handles will no longer be used)</summary>
		/// <param name="assPath">The path to the pre-processor assembly</param>
		/// <param name="fclassname">The pre-processor class name</param>
		/// <param name="inputFiles">The list of input files (to be checked for modifications)</param>
		/// <param name="outputDir">The directory where the files will be produced</param>
		/// <param name="buildInfo">Contains information about the current project </param>
		/// <param name="reporter">The reporting interface for warnings/errors from the pre-processor</param>
		/// <returns>The returned list of filenames of the files that have been produced/modified</returns>
        public static List<string> Run(string assPath, string fclassname, List<string> inputFiles, string outputDir, BuildConfigInfo buildInfo, IMessageReporter reporter)
        {
            List<string> ret = null;

            AppDomain domain = null;
            try {
                // On Mono the plugin runs in the current domain, so its assembly stays loaded
                // after the run.
                if (IsMono) {
                    return new RunInOtherDomain().RunHelper(assPath, fclassname, inputFiles, outputDir, buildInfo, reporter);
                }

                // ApplicationBase is this task's folder, so the new domain can resolve this
                // assembly and the shared interfaces.
                var setup = new AppDomainSetup {
                    ShadowCopyFiles = "false",
                    ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                };
                domain = AppDomain.CreateDomain("PreProcessor." + fclassname, null, setup);

                // The type name must match this class's namespace and name exactly; renaming
                // either breaks the load.
                var loader = domain.CreateInstanceFrom(Assembly.GetExecutingAssembly().Location, "PreProcessFilesBuildTask.RunInOtherDomain").Unwrap();
                if (loader == null)
                    throw new TypeLoadException("no object loaded");

                RunInOtherDomain runner = loader as RunInOtherDomain;

                if (runner == null) {
                    throw new TypeLoadException("incorrect type.  Object is " + loader.ToString() + " (of type " + loader.GetType () + ")\n");
                }

                // The lists and BuildConfigInfo are copied into the other domain by serialization,
                // while the reporter is passed by reference.
                ret = runner.RunHelper(assPath, fclassname, inputFiles, outputDir, buildInfo, reporter);

            }
            catch (Exception e) {
                var errorMessage = new StringBuilder();
                errorMessage.Append("Error loading PreProcessor plugin " + fclassname + " from " + assPath + ": ");
                // Walks the whole InnerException chain so that the underlying cause of a wrapped
                // exception also appears in the message.
                for (Exception inner = e; inner != null; inner = inner.InnerException) {
                    errorMessage.Append(inner.Message);
                    foreach (string key in inner.Data.Keys) {
                        errorMessage.AppendFormat("  [{0} = {1}]", key, inner.Data[key]);
                    }
                }

                // Every failure leaves as a TypeLoadException with the original as the inner
                // exception, including plugin errors and the Mono path.
                throw new TypeLoadException(errorMessage.ToString(), e);
            }
            finally {
                // Unload runs after both success and failure, so the plugin's file handles are
                // released. On Mono, domain stays null.
                if (domain != null)
                    AppDomain.Unload(domain);
            }

            return ret;
        }

		/// <summary> To be used within a marshalAppDomain object- therefore the references need to be serializable. This operates the actual execution of the pre-processor </summary>
		/// <param name="assPath">The path to the pre-processor assembly</param>
		/// <param name="fclassname">The pre-processor class name</param>
		/// <param name="inputFiles">The list of input files (to be checked for modifications)</param>
		/// <param name="outputDir">The directory where the files will be produced</param>
		/// <param name="buildInfo">Contains information about the current project </param>
		/// <param name="reporter">The reporting interface for warnings/errors from the pre-processor</param>
		/// <returns>The returned list of filenames of the files that have been produced/modified</returns>
        public List<string> RunHelper(string assPath, string fclassname, List<string> inputFiles, string outputDir, BuildConfigInfo buildInfo, IMessageReporter reporter)
        {
            // if just a file name, treat it as relative to DLL location, else treat it as absolute or relative-to-cwd
            if (assPath.IndexOfAny(new[] { '/', '\\', ':' }) == -1) {
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // 'Gen.dll' resolves next to this task's DLL; 'tools/Gen.dll' or 'C:Gen.dll' are
                // used unchanged.
                assPath = dllDir + "/" + assPath;
            }

            // Create the object given the class name (within this domain, so that we can access it)
            var obj = Activator.CreateInstanceFrom(assPath, fclassname).Unwrap();
            if (obj == null) {
                throw new TypeLoadException("Error loading PreProcessor plugin " + fclassname + " from " + assPath + ": no object loaded");
            }

            // Sometimes things need help...
            foreach (var attrib in Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(CustomTypeHandlerAttribute), false))
            {
                // Handlers run in this domain before any plugin method, and the first one that
                // fails stops the run. Types that don't implement ICustomTypeHandler are skipped.
                ICustomTypeHandler customTypeHandler = Activator.CreateInstance(((CustomTypeHandlerAttribute)attrib).TypeHandler) as ICustomTypeHandler;
                if (customTypeHandler != null)
                {
                    string message = "";
                    if (!customTypeHandler.Register(out message))
                    {
						if (string.IsNullOrEmpty( message ))
							message = "An error occurred in the SDK!";

                        // Subcategory, origin and code are empty. The caller still gets an empty
                        // list, so only the logged error fails the task.
                        reporter.BuildMessage(MessageCategory.Error, "", "", "", message);
                        return new List<string>(); // empty list
                    }
                }
            }

            List<string> createdFiles;
            // Dispatch order: the typed interface first, then reflection with a LogHandler if the
            // plugin assembly has a Logger type, else reflection without a logger.
            if (obj is IBuildTimeFileProcessor)
            {
                var processor = (IBuildTimeFileProcessor) obj;
                createdFiles = invokeBuildTimeProcessor(inputFiles, outputDir, processor, buildInfo, reporter);
            }
            else if (HasLoggerType(obj.GetType().Assembly))
            {
                // The log origin is the plugin's full type name.
                createdFiles = invokeWithKnownMethodName(fclassname, inputFiles, outputDir, obj, new LogHandler(reporter, obj.GetType().FullName));
            }
            else
            {
                createdFiles = invokeWithKnownMethodName(fclassname, inputFiles, outputDir, obj, null);
            }

            return createdFiles;
        }

        private static List<string> invokeBuildTimeProcessor(List<string> inputFiles, string outputDir, IBuildTimeFileProcessor processor, BuildConfigInfo buildInfo, IMessageReporter reporter) {
            return processor.CreateOrUpdateFiles(outputDir, inputFiles, buildInfo, reporter);
        }

        private static List<string> invokeWithKnownMethodName(string fclassname, List<string> inputFiles, string outputDir, object obj, object loggerObj) {
            // GetMethod by name alone throws AmbiguousMatchException if the plugin overloads the
            // method.
            MethodInfo meth = obj.GetType().GetMethod ("CreateOrUpdateFiles");
            if (meth == null) {
                meth = obj.GetType().GetMethod ("CreateAdditionalFiles");
            }
            if (meth == null)
                throw new MissingMethodException(fclassname + " has neither a CreateOrUpdateFiles nor a CreateAdditionalFiles method");
            object callResult;
            if (loggerObj == null) {
                // The plugin method's parameters must follow this order: class name, inputs,
                // output directory, then the logger if one is passed.
                callResult = meth.Invoke(obj, new object[] { fclassname, inputFiles, outputDir });
            } else {
                callResult = meth.Invoke(obj, new object[] { fclassname, inputFiles, outputDir, loggerObj });
            }

            if (callResult == null)
                throw new TypeLoadException("no return value from CreateAdditionalFiles");

            // The result must be a List<string> or a subclass; any other collection type is
            // rejected.
            var newFilenames = callResult as List<string>;
            if (newFilenames == null)
                throw new InvalidCastException("Bad return value from CreateAdditionalFiles: expected List<string>, got " + callResult.GetType().ToString());

            return newFilenames;
        }

        static bool IsMono {
            get {
                Type t = typeof(AppDomain);
                // Detects Mono by a private field on its AppDomain that other runtimes don't have.
                FieldInfo fi = t.GetField("_mono_app_domain", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fi == null) {
                    return false;
                }
                return true;
            }
        }

        static bool HasLoggerType(Assembly asm) {
            bool result = false;

            // Matches by simple name in any namespace. GetTypes throws ReflectionTypeLoadException
            // if any type in the plugin assembly can't be loaded.
            foreach (var t in asm.GetTypes ())
            {
                if (t.Name == "Logger") {
                    result = true;
                    break;
                }
            }

            return result;
        }
    }
}
