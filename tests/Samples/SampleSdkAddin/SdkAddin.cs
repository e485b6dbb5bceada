/*
 * Creates a Canvas, draws it once, and returns its name afterwards.
 */
using SampleFramework;

namespace SampleSdkAddin
{
    public class Tool
    {
        public string Run()
        {
            Canvas canvas = new Canvas();
            canvas.Draw();
            return canvas.Name;
        }
    }
}
