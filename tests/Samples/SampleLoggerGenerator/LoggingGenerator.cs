/*
 * Reports the call through the log with warning code 7, then hands every input back unchanged.
 */
using System.Collections.Generic;
using Melviren.PreProcessFilesBuildTask;

namespace SampleLoggerGenerator
{
    public class Logger
    {
    }

    public class LoggingGenerator
    {
        public List<string> CreateOrUpdateFiles(string className, List<string> inputs, string outputDir, LogHandler log)
        {
            log.LogWarning(7, "{0} got {1} inputs", className, inputs.Count);
            // A copy, so the caller's list stays separate.
            return new List<string>(inputs);
        }
    }
}
