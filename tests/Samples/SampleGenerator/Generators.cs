using System.Collections.Generic;
using System.IO;
using Melviren.PreProcessFilesBuildTask;

namespace SampleGenerator
{
    // Copies each input to <name>.g.txt; a line starting with WARN or FAIL is reported at its place.
    public class CopyGenerator : IBuildTimeFileProcessor
    {
        public List<string> CreateOrUpdateFiles(string platformOutputDir, List<string> inputSourceList, BuildConfigInfo buildInfo, IMessageReporter messageReporter)
        {
            List<string> created = new List<string>();
            foreach (string input in inputSourceList)
            {
                string[] lines = File.ReadAllLines(input);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("WARN"))
                        messageReporter.FileMessage(MessageCategory.Warning, "", input, i + 1, 3, "SG001", "{0} ({1})", lines[i], buildInfo.ProjectName);
                    if (lines[i].StartsWith("FAIL"))
                        messageReporter.FileMessage(MessageCategory.Error, "", input, i + 1, 1, "SG002", lines[i]);
                }
                string output = Path.Combine(platformOutputDir, Path.GetFileNameWithoutExtension(input) + ".g.txt");
                File.WriteAllLines(output, lines);
                created.Add(output);
            }
            return created;
        }
    }

    public class PlainGenerator
    {
        public List<string> CreateAdditionalFiles(string className, List<string> inputs, string outputDir)
        {
            string output = Path.Combine(outputDir, className + ".txt");
            File.WriteAllLines(output, inputs);
            return new List<string> { output };
        }
    }
}
