namespace SampleFramework
{
    public class Brush
    {
    }
}
