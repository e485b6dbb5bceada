/*
 * Severity levels for reported messages; FormatMessage prints each name in lowercase.
 */
using System;

namespace Melviren.PreProcessFilesBuildTask {
    [Serializable]
    public enum MessageCategory {
        Error = 0,
        Warning = 1,
        Info = 2,
        Debug = 3,
    }
}
