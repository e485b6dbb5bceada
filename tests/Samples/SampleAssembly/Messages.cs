/*
 * Sample code whose string literals reach Message's pass-through and format methods along many IL
 * shapes: branches, a ternary, loops, a switch, try/catch/finally and many locals. Attribute
 * classes take text through constructor arguments, named properties and an array, and types
 * implement, override and mark members with attributes.
 */
using System;

namespace SampleAssembly
{
    public class Message
    {
        /// <summary>
        /// Each method returns its text unchanged or formatted; the comment arguments are ignored.
        /// </summary>
        public static string Format(string format, params object[] args) { return string.Format(format, args); }
        public static string MarkAsTranslatable(string text) { return text; }
        public static string CommentedFormat(string comment, string format, params object[] args) { return string.Format(format, args); }
        public static string MarkAsTranslatableWithComment(string comment, string text) { return text; }
    }

    public class Messages
    {
        public static string Branches(int n, bool flag)
        {
            string s;
            if (flag)
                s = Message.Format("if branch");
            else
                s = Message.Format("else branch");
            // The ternary gives two branches, each loading its own literal before the single call.
            s += Message.Format(flag ? "true choice" : "false choice");
            // The loop body's literal is only reached through the loop's conditional branch.
            for (int i = 0; i < n; i++)
                s += Message.MarkAsTranslatable("in loop");
            switch (n)
            {
                case 1: s += Message.Format("case one"); break;
                case 2: s += Message.Format("case two"); break;
                default: s += Message.Format("default case"); break;
            }
            // beforeTry is stored before the try, so the catch can only read it from its local.
            string beforeTry = "kept for the catch", inTry = null;
            try
            {
                s += Message.Format("in try {0}", n);
                inTry = "set in the try";
            }
            catch (ArgumentException)
            {
                s += Message.Format("in catch") + Message.Format(beforeTry);
            }
            finally
            {
                Message.MarkAsTranslatable("in finally");
                // inTry holds a string only if the assignment in the try ran; otherwise it is
                // still null.
                Message.MarkAsTranslatable(inTry);
            }
            string a = "a", b = "b", c = "c", d = "d";
            string kept = "kept in a fifth local";
            s += a + b + c + d + Message.Format(kept);
            s += Message.CommentedFormat("a comment", "commented text");
            return s + Message.MarkAsTranslatableWithComment("another comment", "marked text");
        }

        public static string Forever(int n)
        {
            // The only way out of the loop is the break, taken when n++ exceeds 10.
            while (true)
            {
                if (n++ > 10)
                    break;
                Message.MarkAsTranslatable("forever");
            }
            return Message.Format("after forever");
        }
    }

    public class Broken
    {
        public static string Bad() { return Message.Format("broken {0"); }
    }

    /// <summary>
    /// LocalizationComment is declared once here and inherited by every attribute below.
    /// </summary>
    public class LocalizedAttribute : Attribute { public string LocalizationComment { get; set; } }
    public class GuiOperationAttribute : LocalizedAttribute { public GuiOperationAttribute(string name) { } }
    public class ContextMenuEntryAttribute : LocalizedAttribute { public string MenuLocationString { get; set; } }
    public class MenuEntryAttribute : LocalizedAttribute { public MenuEntryAttribute(string menu) { } }
    public class SpecAttribute : LocalizedAttribute
    {
        public string Label { get; set; }
        public string Group { get; set; }
        public string[] OptionLabels { get; set; }
    }
    public class CommandAttribute : SpecAttribute { }
    public class ToolbarButtonAttribute : LocalizedAttribute
    {
        public ToolbarButtonAttribute(string name, string icon, string tip) { }
        public string ToolTipText { get; set; }
    }
    public class ToolbarComboBoxAttribute : LocalizedAttribute
    {
        public ToolbarComboBoxAttribute(string name, string options) { }
        public string ToolTipText { get; set; }
    }

    /// <summary>
    /// Texts arrive as positional constructor arguments and as named property values, sometimes
    /// both on one attribute.
    /// </summary>
    [GuiOperation("Open file", LocalizationComment = "menu verb")]
    [ContextMenuEntry(MenuLocationString = "Edit")]
    [MenuEntry("File, Recent")]
    [Command(Label = "Run command")]
    [ToolbarButton("save", "save.png", "Save all", ToolTipText = "Saves every file")]
    [ToolbarComboBox("zoom", "Zoom levels")]
    public class Operations
    {
        /// <summary>
        /// OptionLabels takes a string array as an attribute argument.
        /// </summary>
        [Spec(Label = "Width", Group = "Size", OptionLabels = new[] { "Narrow", "Wide" })]
        public int Width;
    }

    [Spec(Label = "Color")]
    public enum Color
    {
        cRed,
        cGreen
    }

    public class SampleAttribute : Attribute { }

    public interface IShape
    {
        int Area();
    }

    public class ShapeBase
    {
        public virtual string Describe() { return "shape"; }
    }

    /// <summary>
    /// Square carries Sample on the class and the field, derives from ShapeBase and implements
    /// IShape.
    /// </summary>
    [Sample]
    public class Square : ShapeBase, IShape
    {
        [Sample]
        public int Side;

        public int Area()
        {
            // The multiplication sits inside a try with a catch of OverflowException.
            try
            {
                Side = Side * Side;
            }
            catch (OverflowException)
            {
            }
            return Side;
        }

        /// <summary>
        /// Overrides ShapeBase.Describe and also calls the base version.
        /// </summary>
        public override string Describe() { return base.Describe() + Area(); }
    }
}
