/*
 * Collects translatable strings from compiled assemblies into an ordered list of Entry objects,
 * and reads extra ones from XML. The base visitor reports method calls and attributes. When a
 * method calls a format-style method on Message or MessageObj, the caller's IL is run through an
 * IlInterpreter, and the constant string arguments of each such call become entries. GUI, menu,
 * toolbar and spec attributes yield entries from their constructor arguments and named properties.
 * MoreTranslatables adds a second source: an XML list in TS form, read from a file or from a
 * program's output and fed into any IDictStringCollector.
 */
using Melviren.UpdateDictionary.AssemblyScan;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Melviren.UpdateDictionary
{
    /// <summary>
    /// Visitor callbacks and Add both append to one list. Count, the indexer and enumeration read
    /// that list in insertion order, duplicates included.
    /// </summary>
    public class FindDictStrings : ReferenceVisitorBase, IEnumerable<Entry>, IDictStringCollector
    {
        public int Count { get { return strings.Count; } }
        public Entry this[int at] { get { return strings[at]; } }

        IEnumerator<Entry> IEnumerable<Entry>.GetEnumerator() { return strings.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return strings.GetEnumerator(); }

        public void Add(Entry entry) { strings.Add(entry); }

        /// <summary>
        /// Matches by short type name and method name only, so a Message type in any namespace
        /// counts.
        /// </summary>
        static bool isMessageFormat(MethodReference method)
        {
            return isMessageFormat(method.DeclaringType.Name, method.Name);
        }
        /// <summary>
        /// True only for the four method names below on a type named Message or MessageObj. For
        /// example, Message.Format matches while a Message.Write call would not.
        /// </summary>
        public static bool isMessageFormat(string declaringType, string methodName)
        {
            if (declaringType == "Message" || declaringType == "MessageObj")
            {
                if (methodName == "Format"
                    || methodName == "MarkAsTranslatable"
                    || methodName == "CommentedFormat"
                    || methodName == "MarkAsTranslatableWithComment")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Interprets the IL of a method that calls a message method and records one entry, tagged
        /// with the given context, for each call whose text arguments are constant strings. The key
        /// is the declaring type's full name, the method name and the parameter list, so each
        /// overload is interpreted at most once and later reports of the same caller return early.
        /// </summary>
        void ScanMethodInDetail(MethodDefinition method, string context)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ParameterDefinition param in method.Parameters)
            {
                // Builds text such as "System.String text, System.Int32 n, " and keeps the
                // trailing separator; the string serves only as a lookup key.
                sb.AppendFormat("{0} {1}, ", param.ParameterType.ToString(), param.Name);
            }
            string name = method.DeclaringType.FullName + "." + method.Name + "(" + sb.ToString() + ")";
            if (_seenMethodSet.ContainsKey(name)) { return; }

            _seenMethodSet.Add(name, true);

            // The interpreter raises OnMethodCall for each call it meets while executing, passing
            // the target method and the argument values.
            IlInterpreter interp = new IlInterpreter();
            if (Verbose) {interp.Verbose = Verbose;}
            interp.OnMethodCall +=
                (calledMethod, args) =>
                {
                    // Calls to other methods are ignored here; only the message methods produce
                    // entries.
                    if (isMessageFormat(calledMethod))
                    {
                        string msg = "";
                        string comment = null;
                        List<DataPiece> argslist = new List<DataPiece>(args);
                        bool doit = false;
                        // Plain variants take the text as the first argument. Commented variants
                        // take the comment first and the text second.
                        switch (calledMethod.Name)
                        {
                            case "Format":
                            case "MarkAsTranslatable":
                                // A call whose text argument is not typed String is skipped
                                // silently in this pass.
                                doit = ShouldProcessMessage(argslist, false);
                                if (doit) { msg = argslist[0].AsString; }
                                break;
                            case "CommentedFormat":
                            case "MarkAsTranslatableWithComment":
                                doit = ShouldProcessMessage(argslist, true);
                                if (doit)
                                {
                                    comment = argslist[0].AsString;
                                    msg = argslist[1].AsString;
                                }
                                break;
                            default:
                                doit = false;
                                break;
                        }
                        if (doit)
                        {
                            strings.Add(new Entry(msg, context, comment));
                        }
                    }
                };
            // A FormatException is rethrown with the scanned method's name added. Any other
            // failure triggers a second, verbose pass over the same body, which logs each message
            // call and throws a descriptive error at a call whose first argument is not a string.
            try {
                interp.Execute(method.Body);
            }catch (FormatException fe)
            {
                // The new exception carries only the message text, not the original exception as
                // an inner one.
                StringBuilder msg = new StringBuilder();
                msg.AppendFormat("Error scanning method {0}.{1}: {2}", method.DeclaringType.FullName, method.Name, fe.Message);
                throw new FormatException(msg.ToString());
            }catch (Exception)
            {
                // With Verbose already on, the original exception propagates unchanged instead of
                // starting the rerun.
                if (interp.Verbose) { throw; }
                Console.WriteLine("=== Scanning method {0} ===", method.DeclaringType.FullName + "." + method.Name);
                IlInterpreter interp2 = new IlInterpreter();
                interp2.OnMethodCall += 
                    (calledMethod, args) =>
                    {
                        if (isMessageFormat(calledMethod))
                        {
                            // Reads arguments by position: the first one must be a string, and for
                            // the commented variants it is the comment while the next argument is
                            // the text.
                            IEnumerator<DataPiece> argit = args.GetEnumerator();
                            argit.MoveNext();
                            DataPiece arg1 = argit.Current;
                            if (arg1.Type != DataPiece.DataType.String)
                            {
                                StringBuilder message = new StringBuilder();
                                message.AppendFormat("Error scanning method {0}.{1}: ", method.DeclaringType.FullName, method.Name);
                                message.AppendFormat("first argument to {0}.{1} had type {2}, but must be a constant string.",
                                    calledMethod.DeclaringType.FullName,
                                    calledMethod.Name,
                                    arg1.Type.ToString());
                                throw new Exception(message.ToString());
                            }
                            interp2.Log("*** Called with {0}", arg1.AsString);
                            if (calledMethod.Name == "CommentedFormat" || calledMethod.Name == "MarkAsTranslatableWithComment")
                            {
                                argit.MoveNext();
                                strings.Add(new Entry(argit.Current.AsString, context, arg1.AsString));
                            }
                            else
                            {
                                strings.Add(new Entry(arg1.AsString, context, null));
                            }
                        }
                    };
                // This pass always runs verbose, unlike the first, which takes Verbose from this
                // collector.
                interp2.Verbose = true;
                interp2.Execute(method.Body);
            }
        }

        /// <summary>
        /// Accepts a call only when its first argument, and with includeComments also its second,
        /// is typed String. Empty lists and too few arguments give false rather than an index
        /// error.
        /// </summary>
        private bool ShouldProcessMessage(List<DataPiece> args, bool includeComments)
        {
            if (args.Count == 0) { return false; }
            if (args[0].Type != DataPiece.DataType.String)
            {
                return false;
            }

            if (includeComments)
            {
                if (args.Count < 2) { return false; }
                if (args[1].Type != DataPiece.DataType.String)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True for the same two type names that isMessageFormat checks; what ignoring means is
        /// decided by the visitor base.
        /// </summary>
        public override bool IgnoreType(string type)
        {
            return type == "Message" || type == "MessageObj";
        }
        /// <summary>
        /// Only the caller is scanned, and only when the callee is a message method. The scan then
        /// handles all message calls the interpreter meets in that caller.
        /// </summary>
        public override void OnMethodCall(MethodDefinition fromMethod, MethodReference toMethod, string context)
        {
            if (isMessageFormat(toMethod))
            {
                ScanMethodInDetail(fromMethod, context);
            }
        }

        /// <summary>
        /// Chooses what to extract by the attribute's short type name; unknown attributes add
        /// nothing. Every entry made here carries the LocalizationComment property as its comment,
        /// except enum names from SpecAttribute.
        /// </summary>
        public override void OnClassAttribute(TypeDefinition fromType, CustomAttribute attrObj, string context)
        {
            string attrType = attrObj.Constructor.DeclaringType.Name;
            switch (attrType)
            {
                case "GuiOperationAttribute":
                    {
                        // Converted with ToString, so a non-string argument still becomes text.
                        object name = attrObj.ConstructorArguments[0].Value;
                        strings.Add(new Entry(name.ToString(), context, getComment(attrObj)));
                    }
                    break;
                case "ContextMenuEntryAttribute":
                    {
                        object menuText = getProperty(attrObj, "MenuLocationString");
                        if (menuText != null) { strings.Add(new Entry(menuText.ToString(), context, getComment(attrObj))); }
                    }
                    break;
                case "MenuEntryAttribute":
                    {
                        string menuText = attrObj.ConstructorArguments[0].Value as string;
                        if (!string.IsNullOrEmpty(menuText))
                        {
                            // A comma-separated menu path gives one entry per level, trimmed:
                            // "File, Export" yields "File" and "Export".
                            foreach (string subMenu in menuText.Split(','))
                            {
                                strings.Add(new Entry(subMenu.Trim(), context, getComment(attrObj)));
                            }
                        }
                    }
                    break;
                // These attributes contribute only their Label property.
                case "ParameterAttribute":
                case "DelegateAttribute":
                case "PropertyAttribute":
                case "TypeSpecAttribute":
                case "CommandAttribute":
                case "DataEntityAttribute":
                case "QueryAttribute":
                case "SessionCommandAttribute":
                    handleSpecDerivedAttribute(attrObj, context);
                    break;
                case "SpecAttribute":
                    handleSpecAttribute(attrObj, context, fromType);
                    break;
                case "ToolbarButtonAttribute":
                    handleToolbarButtonAttribute(attrObj, context);
                    break;
                case "ToolbarComboBoxAttribute":
                case "ToolbarDropDownButtonAttribute":
                    handleToolbarComboBoxAttribute(attrObj, context);
                    break;
                default:
                    break;
            }
        }
        static readonly Regex c_toolbarAttributeRE = new Regex("Toolbar.*Attribute");

        /// <summary>
        /// Returns null, not an empty string, when LocalizationComment is absent.
        /// </summary>
        private string getComment(CustomAttribute attrObj)
        {
            string comment = null;
            object attrComment = getProperty(attrObj, "LocalizationComment");
            if (attrComment != null) { comment = attrComment.ToString(); }
            return comment;
        }

        // The value of the attribute's named property, null when it is not set; an array comes as object[].
        private static object getProperty(CustomAttribute attrObj, string name)
        {
            foreach (CustomAttributeNamedArgument property in attrObj.Properties)
            {
                if (property.Name == name)
                {
                    return argumentValue(property.Argument.Value);
                }
            }
            return null;
        }

        /// <summary>
        /// Mono.Cecil hands array values as CustomAttributeArgument[] and values of object-typed
        /// parameters wrapped in a CustomAttributeArgument. Both are unwrapped recursively, so a
        /// string[] property { "A", "B" } comes back as object[] { "A", "B" }.
        /// </summary>
        private static object argumentValue(object value)
        {
            CustomAttributeArgument[] items = value as CustomAttributeArgument[];
            if (items != null)
            {
                return Array.ConvertAll(items, item => argumentValue(item.Value));
            }
            if (value is CustomAttributeArgument)
            {
                return argumentValue(((CustomAttributeArgument)value).Value);
            }
            return value;
        }

        /// <summary>
        /// Adds up to two entries: the third constructor argument when there are at least three,
        /// and the ToolTipText property when set. Both are added even if they are equal.
        /// </summary>
        private void handleToolbarButtonAttribute(CustomAttribute attrObj, string context)
        {
            if (attrObj.ConstructorArguments.Count >= 3)
            {
                object tipText = attrObj.ConstructorArguments[2].Value;
                strings.Add(new Entry(tipText.ToString(), context, getComment(attrObj)));
            }
            object attrTipText = getProperty(attrObj, "ToolTipText");
            if (attrTipText != null)
            {
                strings.Add(new Entry(attrTipText.ToString(), context, getComment(attrObj)));
            }
        }

        /// <summary>
        /// Uses the second constructor argument when it is a string; otherwise it takes the third
        /// argument, if present. ToolTipText is added as well when set.
        /// </summary>
        private void handleToolbarComboBoxAttribute(CustomAttribute attrObj, string context)
        {
            if (attrObj.ConstructorArguments.Count >= 2)
            {
                object options = attrObj.ConstructorArguments[1].Value;
                if (options is string)
                {
                    strings.Add(new Entry(options.ToString(), context, getComment(attrObj)));
                }
                else if (attrObj.ConstructorArguments.Count >= 3)
                {
                    strings.Add(new Entry(attrObj.ConstructorArguments[2].Value.ToString(), context, getComment(attrObj)));
                }
            }

            object attrTipText = getProperty(attrObj, "ToolTipText");
            if (attrTipText != null)
            {
                strings.Add(new Entry(attrTipText.ToString(), context, getComment(attrObj)));
            }
        }


        /// <summary>
        /// Member attributes contribute only through SpecAttribute. The enum fallback in
        /// handleSpecAttribute is checked against fromType, not against the member's own type.
        /// </summary>
        public override void OnMemberAttribute(TypeDefinition fromType, IMemberDefinition fromMemember, CustomAttribute attrObj, string context)
        {
            string attrType = attrObj.Constructor.DeclaringType.Name;
            switch (attrType)
            {
                case "SpecAttribute":
                    handleSpecAttribute(attrObj, context, fromType);
                    break;
            }
        }

        /// <summary>
        /// Label is the only string taken from these attributes; a missing Label adds nothing.
        /// </summary>
        void handleSpecDerivedAttribute(CustomAttribute attrObj, string context)
        {
            if (getProperty(attrObj, "Label") != null)
            {
                object label = getProperty(attrObj, "Label");
                if (label != null)
                {
                    strings.Add(new Entry(label.ToString(), context, getComment(attrObj)));
                }                
            }
        }

        /// <summary>
        /// Adds Label and Group when set, then option texts: OptionLabels is preferred, Options is
        /// the fallback, and each item becomes its own entry via ToString. With neither property
        /// set, fromType is resolved, and if it is an enum, each declared field name becomes an
        /// entry.
        /// </summary>
        void handleSpecAttribute(CustomAttribute attrObj, string context, TypeReference fromType)
        {
            object label = getProperty(attrObj, "Label");
            if (label != null)
            {
                strings.Add(new Entry(label.ToString(), context, getComment(attrObj)));
            }
            object group = getProperty(attrObj, "Group");
            if (group != null)
            {
                strings.Add(new Entry(group.ToString(), context, getComment(attrObj)));
            }
            object opts = getProperty(attrObj, "OptionLabels");
            if (opts == null && getProperty(attrObj, "Options") != null) 
            { 
                opts = getProperty(attrObj, "Options"); 
            };

            if (opts != null)
            {
                // A collection of reflection-typed arguments is walked item by item; any other
                // value is treated as an array, the form argumentValue produces.
                if (opts.GetType().Name.Contains("ReadOnlyCollection"))
                {
                    System.Collections.ObjectModel.ReadOnlyCollection<System.Reflection.CustomAttributeTypedArgument> optLabels =
                        opts as System.Collections.ObjectModel.ReadOnlyCollection<System.Reflection.CustomAttributeTypedArgument>;
                    foreach (System.Reflection.CustomAttributeTypedArgument arg in optLabels)
                    {
                        // underlying type unknown
                        strings.Add(new Entry(arg.Value.ToString(), context, getComment(attrObj)));
                    }
                }
                else
                {
                    object[] optLabels= (object[])opts;
                    foreach (object item in optLabels)
                    {
                        // underlying type unknown
                        strings.Add(new Entry(item.ToString(), context, getComment(attrObj)));
                    }
                    return;
                }
            }
            else
            {
                TypeDefinition t = null;
                // Any exception from Resolve is swallowed and leaves t null, so no enum entries
                // are added.
                try { t = fromType.Resolve(); } catch { }
                if (t != null && t.IsEnum)
                {
                    foreach (FieldDefinition fd in t.Fields)
                    {
                        // value__ is the compiler-generated field holding an enum's underlying
                        // value, not a member name.
                        if (!fd.Name.Equals("value__"))
                        {
                            // Enum names get an empty comment rather than LocalizationComment.
                            strings.Add(new Entry(RemoveOptionPrefix(fd.Name), context, ""));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops one leading lowercase letter when an uppercase letter follows it: "eRed" becomes
        /// "Red", while "Red", "x" and "ebay" stay unchanged.
        /// </summary>
        private string RemoveOptionPrefix(string option)
        {
            string enumName = option;
            if (option.Length > 1 && Char.IsLower(option[0]) && Char.IsUpper(option[1]))
            {
                enumName = option.Substring(1);
            }
            return enumName;
        }

        /// <summary>
        /// Copied into the first interpreter. When true, a failure in that pass propagates instead
        /// of triggering the verbose rerun.
        /// </summary>
        public bool Verbose;

        List<Entry> strings = new List<Entry>();
        /// <summary>
        /// Keys are the signature strings built in ScanMethodInDetail; only the key matters, and
        /// the value is always true.
        /// </summary>
        Dictionary<string, bool> _seenMethodSet = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Reads extra translatable strings from XML and passes each one, with its context and optional
    /// comment, to the given collector.
    /// </summary>
    public class MoreTranslatables
    {
        public MoreTranslatables(IDictStringCollector finder)
        {
            _dict = finder;
        }

        /// <summary>
        /// A path ending in .exe, in any letter case, is run with no arguments and its standard
        /// output is parsed. Any other path is read as an XML file.
        /// </summary>
        public void ReadFrom(string path)
        {
            if (path.ToLower().EndsWith(".exe"))
            {
                ReadFromProcess(path, "");
            }
            else
            {
                using (System.IO.TextReader reader = new System.IO.StreamReader(path))
                {
                    ReadFromText(reader);
                }
            }
        }
        
        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a child that fills the pipe
        /// cannot block both processes. Standard error is not redirected and goes to this console.
        /// </summary>
        public void ReadFromProcess(string path, string args)
        {
            string result;
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = false;
                proc.StartInfo.FileName = path;
                proc.StartInfo.Arguments = args;

                System.Console.WriteLine("+ {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments);

                proc.Start();
                result = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
            }
            // On malformed XML, the whole output is printed before the exception is rethrown.
            try
            {
                ReadFromText(new System.IO.StringReader(result));
            }
            catch (System.Xml.XmlException ex)
            {
                Console.WriteLine("Error {0} parsing output from {1}", ex.Message, path);
                Console.WriteLine("Full output was: {0}", result);
                throw;
            }
        }

        /// <summary>
        /// Expects a TS root holding context elements. Each context has one name element or one or
        /// more multiname elements, followed by message elements, each with a source and an
        /// optional comment. A self-closing root, or input that ends right after the TS start tag,
        /// gives no entries.
        /// </summary>
        public void ReadFromText(System.IO.TextReader text)
        {
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            // DTDs are allowed, but with no resolver, external references are not fetched.
            settings.ProhibitDtd = false;
            settings.XmlResolver = null;
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(text, settings))
            {
                reader.Read();
                if (reader.IsEmptyElement) { return; }
                
                // <TS>
                reader.ReadStartElement("TS");
                if (reader.EOF) { return; }
                while (reader.IsStartElement())
                {
                    // <context>
                    reader.ReadStartElement("context");
                    string context;
                    List<string> additionalContexts = new List<string>();
                    reader.MoveToContent();
                    // With several multiname elements, the first becomes the entry's context and
                    // the rest its additional contexts: A, B, C gives context A and additional
                    // contexts [B, C].
                    if (reader.LocalName == "multiname")
                    {
                        while (reader.Name == "multiname")
                        {
                            reader.ReadStartElement("multiname");
                            additionalContexts.Add(reader.ReadString());
                            reader.ReadEndElement();
                            reader.MoveToContent();
                        }
                        context = additionalContexts[0];
                        additionalContexts.RemoveAt(0);
                    }
                    else 
                    {
                        // <name>
                        reader.ReadStartElement("name");
                        context = reader.ReadString();
                        reader.ReadEndElement();
                    }
                    while (reader.IsStartElement())
                    {
                        // <message>
                        reader.ReadStartElement("message");

                        // <source>
                        reader.ReadStartElement("source");
                        string src = reader.ReadString();
                        reader.ReadEndElement();

                        // A translation element is rejected, because this input may only list
                        // sources.
                        if (reader.IsStartElement("translation"))
                        {
                            throw new System.IO.InvalidDataException(
                                "You can't specify a translation in the more-translatables file");
                        }

                        // <comment>
                        string comment = null;
                        if (reader.Name == "comment")
                        {
                            comment = reader.ReadString();
                            reader.ReadEndElement();
                        }
                        Entry newEntry = new Entry(src, context, comment);
                        // All entries of one context share this same list instance.
                        newEntry.AdditionalContexts = additionalContexts;

                        // </message>
                        reader.ReadEndElement();

                        _dict.Add(newEntry);
                    }

                    reader.ReadEndElement();
                }
                reader.ReadEndElement();
            }
        }

        readonly IDictStringCollector _dict;
    }
}
