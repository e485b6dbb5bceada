using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using Melviren.PreProcessFilesBuildTask;

namespace PreProcessFilesBuildTask
{
    /// <summary>
    /// Hands the input items to a plugin class in another application domain and publishes the
    /// files it wrote as CreatedFiles.
    /// </summary>
    public class PreProcessFiles : Task
    {
        private ITaskItem[] _inputFiles;
        private string _assembly;
        private string _class;
        private string _projectName;
        private ITaskItem[] _createdFiles;
        /// <summary>
        /// Defaults to the current directory when the project sets no OutputDir.
        /// </summary>
        private string _outdir = ".";

		/// <summary> The list of input files that should be pre-processed</summary>
        [Required]
        public ITaskItem[] InputFiles { get { return _inputFiles; } set { _inputFiles = value; } }

		/// <summary> The path to the location of the generator assembly</summary>
        [Required]
        public string Assembly { get { return _assembly; } set { _assembly = value;  } }

		/// <summary> The class name to use</summary>
        [Required]
        public string Class { get { return _class; } set { _class = value;  } }

		/// <summary> The output directory</summary>
        public string OutputDir { get { return _outdir; } set { _outdir = value; } }

		/// <summary> The name of the project</summary>
        public string ProjectName { get { return _projectName; } set { _projectName = value; } }

		/// <summary> The list of files that the class has created </summary>
        [Output]
        public ITaskItem[] CreatedFiles { get { return _createdFiles; } set { _createdFiles = value; } }

		/// <summary> Does the work of marshalling the information from the build system to the pre-processor</summary>
        public override bool Execute()
        {
            List<string> inputFilenames = new List<string>();
            foreach (ITaskItem item in InputFiles)
            {
                // Items with an empty ItemSpec are skipped, so the plugin never receives blank
                // paths.
                if (item.ItemSpec.Length > 0)
                    inputFilenames.Add(item.ItemSpec);
            }

            // ensure that we have an output directory available
            if (!Directory.Exists(OutputDir))
                Directory.CreateDirectory(OutputDir);

            // call preprocessor
            var newFiles = DoPreProcessStep(inputFilenames);

            // report file names that have been created/modified:
            Log.LogMessage(MessageImportance.High, Class + " created " + newFiles.Count + " additional source files.");
            // CreatedFiles is replaced on every run and holds an empty array when nothing was
            // produced. Success depends only on logged errors, so errors reported by the plugin
            // fail the task while the file list is still published.
            CreatedFiles = new ITaskItem[newFiles.Count];
            for (int i = 0; i < newFiles.Count; i++)
            {
                Log.LogMessage(MessageImportance.Normal, "  - " + newFiles[i]);
                CreatedFiles[i] = new TaskItem(newFiles[i]);
            }

            // log success/failure:
            return !Log.HasLoggedErrors;
        }

		/// <summary> Executes the pre-processing step</summary>
		/// <param name="fileNames">The list of files to be processed</param>
		/// <returns> Gets a list of the names of the files that have either been re-created or re-generated</returns>
        public List<string> DoPreProcessStep(List<string> fileNames)
        {
            // ProjectName is passed through as is, even when the project leaves it unset.
            BuildConfigInfo buildInfo = new BuildConfigInfo(_projectName);
            // Log is wrapped in a MarshalByRefObject so that messages sent from the plugin's
            // domain are written by this task. Any failure inside Run comes back as a
            // TypeLoadException.
            return RunInOtherDomain.Run(Assembly, Class, fileNames, OutputDir, buildInfo, new MSBuildMessageReporter(Log));
        }
    }

	/// <summary> Marshals the log information from the external pre-processor so that it can be reported by the build system</summary>
    class MSBuildMessageReporter : MarshalByRefObject, IMessageReporter
    {
        private readonly TaskLoggingHelper _logger;

		/// <summary> Constructor</summary>
		/// <param name="logger">The original logger object passed from the build system</param>
        public MSBuildMessageReporter(TaskLoggingHelper logger) {
            _logger = logger;
        }

		/// <summary> Handler for messages emitted from the processor with file information</summary>
		/// <param name="category">The warning/error level perceived by the pre-processor</param>
		/// <param name="subCategory">Text identifying the origin of the warning/error</param>
		/// <param name="file">The name of the associated file</param>
		/// <param name="line">The line on which the error/warning occurred</param>
		/// <param name="col">The column on which the error/warning occurred</param>
		/// <param name="code">The code associated with this warning/error</param>
		/// <param name="message">The error/warning text</param>
		/// <param name="args">Any parameters that are passed with the error/warning text</param>
        public void FileMessage(MessageCategory category, string subCategory, string file, int? line, int? col, string code, string message, params object[] args)
        {
            // A missing line or column becomes 0, the value MSBuild uses for no position.
            int lineNumber = line.HasValue ? line.Value : 0;
            int colNumber = col.HasValue ? col.Value : 0;
            switch (category)
            {
                case MessageCategory.Error:
                    _logger.LogError(subCategory, code, null, file, lineNumber, colNumber, 0, 0, message, args);
                    break;
                case MessageCategory.Warning:
                    _logger.LogWarning(subCategory, code, null, file, lineNumber, colNumber, 0, 0, message, args);
                    break;
                // Info and Debug lose their file position here and are logged as plain messages.
                default:
                    BuildMessage(category, subCategory, file, code, message, args);
                    break;
            }
        }

		/// <summary> Handler for messages that are errors/warnings/messages coming from the pre-processor</summary>
		/// <param name="category">The warning/error level perceived by the pre-processor</param>
		/// <param name="subCategory">Text identifying the origin of the warning/error</param>
		/// <param name="origin">The origin of the warning/error</param>
		/// <param name="code">The code associated with this warning/error</param>
		/// <param name="message">The error/warning text</param>
		/// <param name="args">Any parameters that are passed with the error/warning text</param>
        public void BuildMessage(MessageCategory category, string subCategory, string origin, string code, string message, params object[] args)
        {
            switch (category)
            {
                case MessageCategory.Error:
                    _logger.LogError(subCategory, code, null, origin, 0, 0, 0, 0, message, args);
                    break;
                case MessageCategory.Warning:
                    _logger.LogWarning(subCategory, code, null, origin, 0, 0, 0, 0, message, args);
                    break;
                case MessageCategory.Info:
                    // Info maps to High importance and Debug to Low. For both, subCategory, origin
                    // and code are dropped.
                    _logger.LogMessage(MessageImportance.High, message, args);
                    break;
                case MessageCategory.Debug:
                    _logger.LogMessage(MessageImportance.Low, message, args);
                    break;
                // A value outside the enum, such as a cast integer, throws instead of being
                // silently dropped.
                default:
                    throw new NotImplementedException("Unexpected message category " + category);
            }
        }
    }
}
