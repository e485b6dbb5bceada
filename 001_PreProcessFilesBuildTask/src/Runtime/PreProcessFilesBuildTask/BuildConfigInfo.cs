/*
 * Carries the project name handed to a build-time file processor.
 */
using System;

namespace Melviren.PreProcessFilesBuildTask {
    [Serializable]
    public class BuildConfigInfo
    {
        public readonly string ProjectName;
		public BuildConfigInfo (string projectName) {
			ProjectName = projectName;
		}
    }
}
