/*
 * Implements the build-time processor hook. For each input path it reads the lines and reports
 * every line with a matching prefix through the reporter, at column 1. It then writes a one-line
 * generated file into the platform output directory. The returned list holds the written paths in
 * input order.
 */
using System.Collections.Generic;
using System.IO;
using Melviren.PreProcessFilesBuildTask;

namespace Example
{
    // Writes <input>.g.cs for each input; a line starting with "TODO" is a warning, one starting with "ERROR" an error.
    public class HeaderGenerator : IBuildTimeFileProcessor
    {
        public List<string> CreateOrUpdateFiles(string platformOutputDir, List<string> inputSourceList, BuildConfigInfo buildInfo, IMessageReporter messageReporter)
        {
            List<string> created = new List<string>();
            foreach (string input in inputSourceList)
            {
                string[] lines = File.ReadAllLines(input);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("TODO"))
                        messageReporter.FileMessage(MessageCategory.Warning, "", input, i + 1, 1, "GEN001", "{0} in {1}", lines[i], buildInfo.ProjectName);
                    if (lines[i].StartsWith("ERROR"))
                        messageReporter.FileMessage(MessageCategory.Error, "", input, i + 1, 1, "GEN002", "{0}", lines[i]);
                }
                // Only the file name is kept, so inputs with the same base name in different
                // folders map to the same output path.
                string output = Path.Combine(platformOutputDir, Path.GetFileNameWithoutExtension(input) + ".g.cs");
                File.WriteAllText(output, "// generated from " + input + "\n");
                created.Add(output);
            }
            return created;
        }
    }
}
