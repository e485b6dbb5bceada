/*
 * Reporting interface a processor calls to send general messages or messages tied to a file, each
 * with a category, a code and format arguments.
 */
namespace Melviren.PreProcessFilesBuildTask {
    public interface IMessageReporter {
        void FileMessage(MessageCategory category, string subCategory, string file, int? line, int? col, string code, string message, params object[] args);
        void BuildMessage(MessageCategory category, string subCategory, string origin, string code, string message, params object[] args);
    }
}
