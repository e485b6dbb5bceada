/*
 * Sample add-in using framework members at several publication levels, an unmarked class, an
 * internal namespace, and a derived class.
 */
using SampleFramework;

namespace SampleAddin
{
    public class Tool
    {
        public void Run()
        {
            Canvas canvas = new Canvas();
            canvas.Draw();
            canvas.Debug();
            new Plain().Run();
            SampleFramework.Internal.Secret.Peek();
        }
    }

    public class Sketch : Canvas
    {
        public override string ToString() { return Name; }
    }
}
