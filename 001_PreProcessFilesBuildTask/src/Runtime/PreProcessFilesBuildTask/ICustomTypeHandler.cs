/*
 * A setup step that returns success and a message when it fails.
 */
namespace Melviren.PreProcessFilesBuildTask {
    public interface ICustomTypeHandler {
        bool Register(out string message);
    }
}
