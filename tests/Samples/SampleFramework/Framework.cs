/*
 * Sample framework whose types and members are marked Published with various support levels or
 * left unmarked. An assembly attribute names SampleFramework.Internal as an internal namespace.
 */
using System;
using Melviren.CheckSdkUsage.Tests;

[assembly: InternalNamespace("SampleFramework.Internal")]

namespace Melviren.CheckSdkUsage.Tests
{
    /// <summary>
    /// Sdk is the first member, so a Published without a level gets Sdk, the default enum value.
    /// </summary>
    public enum SupportLevel { Sdk, MelmedexInternal, FrameworkInternal, AssemblyInternal }

    public class PublishedAttribute : Attribute
    {
        public SupportLevel Level;
        public PublishedAttribute() { }
        public PublishedAttribute(SupportLevel level) { Level = level; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class InternalNamespaceAttribute : Attribute
    {
        public InternalNamespaceAttribute(string ns) { }
    }
}

namespace SampleFramework
{
    [Published]
    public class Canvas
    {
        [Published]
        public Canvas() { }
        /// <summary>
        /// Unlike the parameterless constructor, this overload has no Published attribute.
        /// </summary>
        public Canvas(int size) { }

        [Published]
        public void Draw() { }

        [Published(SupportLevel.MelmedexInternal)]
        public void Debug() { }

        [Published]
        public string Name { get; set; }

        [Published(Level = SupportLevel.MelmedexInternal)]
        public event EventHandler Changed;

        [Published(Level = SupportLevel.MelmedexInternal)]
        public int Hidden;
    }

    public class Plain
    {
        public void Run() { }
    }

    /// <summary>
    /// The class is MelmedexInternal while its method Go is Published at the default level.
    /// </summary>
    [Published(SupportLevel.MelmedexInternal)]
    public class Tools
    {
        [Published]
        public static void Go() { }
    }
}

namespace SampleFramework.Internal
{
    [Published]
    public class Secret
    {
        [Published]
        public static void Peek() { }
    }
}
