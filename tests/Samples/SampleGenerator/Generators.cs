/*
 * Sample generator that writes every input string as one line of <className>.txt in the output
 * directory and returns that single path.
 */
using System.Collections.Generic;
using System.IO;

namespace SampleGenerator
{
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
