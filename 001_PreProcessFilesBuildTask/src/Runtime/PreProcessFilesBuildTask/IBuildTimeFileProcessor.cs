/*
 * Contract for a processor that writes files into the output directory and returns their names.
 */
using System.Collections.Generic;

namespace Melviren.PreProcessFilesBuildTask {
    public interface IBuildTimeFileProcessor {
        List<string> CreateOrUpdateFiles(string platformOutputDir, List<string> inputSourceList, BuildConfigInfo buildInfo, IMessageReporter messageReporter);
    }
}
