/*
 * Wraps a reporter with a fixed origin and a code prefix, so a processor can log with only a
 * number and a message.
 */
namespace Melviren.PreProcessFilesBuildTask {
    public class LogHandler {
        public readonly IMessageReporter Reporter;
        public string Origin;
        public string CodePrefix = "ALB";

        public LogHandler(IMessageReporter reporter, string origin) {
            Reporter = reporter;
            Origin = origin;
        }

        public void LogError(int codeNum, string message, params object[] args) {
            // The number is padded to at least three digits, so 7 gives ALB007 and 1234 gives
            // ALB1234; subCategory is always null here.
            Reporter.BuildMessage(MessageCategory.Error, null, Origin, CodePrefix + codeNum.ToString("000"), message, args);
        }

        public void LogWarning(int codeNum, string message, params object[] args) {
            Reporter.BuildMessage(MessageCategory.Warning, null, Origin, CodePrefix + codeNum.ToString("000"), message, args);
        }

        public void LogInfo(string message, params object[] args) {
            // Info and Debug messages carry no number and always use the code ALB000.
            Reporter.BuildMessage(MessageCategory.Info, null, Origin, CodePrefix + "000", message, args);
        }

        public void LogDebug(string message, params object[] args) {
            Reporter.BuildMessage(MessageCategory.Debug, null, Origin, CodePrefix + "000", message, args);
        }
    }
}
