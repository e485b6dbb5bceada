/*
 * Turns a reporter's calls into single MSBuild-style text lines and passes each one to the
 * subclass's Report. Deriving from MarshalByRefObject lets an instance be used by reference from
 * another AppDomain.
 */
using System;

namespace Melviren.PreProcessFilesBuildTask {
    public abstract class FormattedMessageReporterBase : MarshalByRefObject, IMessageReporter {
        protected abstract void Report(MessageCategory category, string message);

        public static string FormatMessage(MessageCategory category, string subCategory, string file, int? line, int? col, string code, string message, object[] args)
        {
            string originStr;
            if (line.HasValue && col.HasValue) {
                originStr = String.Format("{0}({1},{2})", file, line.Value, col.Value);
            }
            else if (line.HasValue) {
                originStr = String.Format("{0}({1})", file, line.Value);
            }
            else {
                originStr = file;
            }

            string formattedMessage = String.Format(message, args);

            string categoryStr = category.ToString().ToLower();

            return String.Format(
                "{0} : {1} {2} {3} : {4}",
                originStr, subCategory, categoryStr, code, formattedMessage);
        }

        public void FileMessage(MessageCategory category, string subCategory, string file, int? line, int? col, string code, string message, params object[] args) {
            string buildMessage = FormatMessage(category, subCategory, file, line, col, code, message, args);
                
            Report(category, buildMessage);
        }

        public void BuildMessage(MessageCategory category, string subCategory, string origin, string code, string message, params object[] args) {
            string buildMessage = FormatMessage(category, subCategory, origin, null, null, code, message, args);

            Report(category, buildMessage);
        }
    }
}
