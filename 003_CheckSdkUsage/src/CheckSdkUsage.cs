/*
 * Maps code references in an add-in assembly back to source positions, indexes framework
 * assemblies by namespace, and drives the check from the command line. DebugHelper reads the
 * add-in with Mono.Cecil and, when a PDB reader is available, attaches sequence points to method
 * bodies. It scans method instructions for an operand mentioning a referenced name and reports the
 * document, line and column found. LoadFrameworkTypesFromInstall collects framework assemblies
 * through one shared resolver and sorts their namespaces into published (decorated) and internal
 * sets. Program parses the arguments into a CheckAddin, runs it and turns the result into an exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using System.Linq;
using Melviren.UpdateDictionary.AssemblyScan;


namespace Melviren.CheckSdkUsage
{
    /// <summary>
    /// Holds one loaded assembly and its optional symbol reader; every lookup returns an empty
    /// DebugInfo when the type, member or symbols cannot be found.
    /// </summary>
    class DebugHelper
    {
        AssemblyDefinition _assemblyDef;
        /// <summary>
        /// Stays null when running on Mono, and every method lookup then returns an empty
        /// DebugInfo.
        /// </summary>
        Mono.Cecil.Cil.ISymbolReader _reader;

        public DebugHelper(string assembly)
        {
            _assemblyDef = AssemblyDefinition.ReadAssembly(assembly);
            // The PDB reader is set up only when the Mono.Runtime type is absent, so on Mono no
            // source positions are produced.
            if (Type.GetType("Mono.Runtime", false) == null)
            {
                LoadCecilPdb(assembly);
            }
        }
        private void LoadCecilPdb(string assembly)
        {
            Mono.Cecil.Pdb.PdbReaderProvider debugFactory = new Mono.Cecil.Pdb.PdbReaderProvider();
            _reader = debugFactory.GetSymbolReader(_assemblyDef.MainModule, assembly);
        }
        /// <summary>
        /// A null or empty document means "not found"; the type lookups report line and column as
        /// zero.
        /// </summary>
        internal struct DebugInfo
        {
            public string document;
            public int line;
            public int column;
        }

        /// <summary>
        /// Normalises an operand's text so plain containment tests can match it. It turns "::" into
        /// "." and strips one balanced &lt;...&gt; group per pass. For example, "System.Void
        /// List`1&lt;System.String&gt;::Add(!0)" becomes "System.Void List`1.Add(!0)".
        /// </summary>
        private string CleanupOperandString(string input)
        {
            string result = input;
            result = result.Replace("::", ".");
            while (result.Contains("<"))
            {
                //We need to cleanup and remove templates - this is going to be
                //hard - let's remove anything between <> first.
                int start = -1;
                int angleBrakCnt = 0;
                StringBuilder sb = new StringBuilder();
                // The scan starts at the first '<' and keeps a depth count, so nested generics
                // such as <A<B>> are captured whole.
                start = result.IndexOf('<');
                for (int i = start; i < result.Length; i++)
                {
                    sb.Append(result[i]);
                    if (result[i] == '<')
                    {
                        angleBrakCnt++;
                    }
                    if (result[i] == '>')
                    {
                        angleBrakCnt--;
                        if (angleBrakCnt == 0)
                        {
                            break;
                        }
                    }
                }
                //beware of the output
                if (start < 8 || !result.Substring(start - 8, 8).Equals("Output`1"))
                {
                    // Replace removes every occurrence of this exact group, not only the first, so
                    // identical generic arguments vanish in one pass.
                    result = result.Replace(sb.ToString(), "");
                }
                else
                {
                    result = sb.ToString().TrimStart('<').TrimEnd('>');
                }
            }
            return result;
        }

        /// <summary>
        /// Splits a dotted member name at its last '.' into a type name and a member name, then
        /// searches in order: properties, then constructors, then methods. The first name match
        /// wins, even if it has no debug information.
        /// </summary>
        internal DebugInfo GetDebugInfoForMember(string member, string relation, string referenced)
        {
            //clearly names like this are not unique.
            int last = member.LastIndexOf('.');
            string typeName = member.Substring(0, last);
            typeName = typeName.TrimEnd('.');
            TypeDefinition typedef = _assemblyDef.MainModule.GetType(typeName);
            if (typedef == null) return new DebugInfo();
            // Every occurrence of the type prefix is removed, which leaves the simple member name
            // when the prefix appears only once.
            string memberName = member.Replace(typeName + ".", "");
            foreach (PropertyDefinition prop in typedef.Properties)
            {
                if (prop.Name == memberName)
                {
                    // With both accessors present, the setter is searched without the fallback.
                    // This is so that a miss there can still try the getter, where the fallback to
                    // any sequence point is allowed.
                    if (prop.GetMethod != null && prop.SetMethod != null)
                    {
                        //if the get and the set are implemented explicity and contain
                        //a method call then there is no implicit property
                        //so try with the set first...
                        DebugInfo info = GetDebugInfoForMethod(prop.SetMethod, referenced, false);
                        if (string.IsNullOrEmpty(info.document))
                        {
                            return GetDebugInfoForMethod(prop.GetMethod, referenced, true);
                        }
                        return info;
                    }
                    else if (prop.GetMethod != null)
                    {
                        return GetDebugInfoForMethod(prop.GetMethod, referenced, true);
                    }
                    else
                    {
                        return GetDebugInfoForMethod(prop.SetMethod, referenced, true);
                    }
                }
            }
            foreach (MethodDefinition method in typedef.GetConstructors())
            {
                if (method.Name == memberName)
                {
                    return GetDebugInfoForMethod(method, referenced, true);
                }
            }
            foreach (MethodDefinition method in typedef.Methods)
            {
                if (method.Name == memberName)
                {
                    return GetDebugInfoForMethod(method, referenced, true);
                }
            }
            return new DebugInfo();
        }
        /// <summary>
        /// Same property and method handling as the string overload, but on an already-resolved
        /// Cecil member. Any other member kind yields an empty DebugInfo.
        /// </summary>
        internal DebugInfo GetDebugInfoForMember(IMemberDefinition member, string referenced)
        {
            if (member is PropertyDefinition)
            {
                PropertyDefinition prop = member as PropertyDefinition;
                if (prop.GetMethod != null && prop.SetMethod != null)
                {
                    //if the get and the set are implemented explicity and contain
                    //a method call then there is no implicit property
                    //so try with the set first...
                    DebugInfo info = GetDebugInfoForMethod(prop.SetMethod, referenced, false);
                    if (string.IsNullOrEmpty(info.document))
                    {
                        return GetDebugInfoForMethod(prop.GetMethod, referenced, true);
                    }
                    return info;
                }
                else if (prop.GetMethod != null)
                {
                    return GetDebugInfoForMethod(prop.GetMethod, referenced, true);
                }
                else
                {
                    return GetDebugInfoForMethod(prop.SetMethod, referenced, true);
                }
            }
            if (member is MethodDefinition)
            {
                return GetDebugInfoForMethod(member as MethodDefinition, referenced, true);
            }

            return new DebugInfo();
        }

        /// <summary>
        /// Returns the position of the first instruction whose cleaned operand contains the
        /// referenced text. If allowFirstInstructionCheck is set and nothing matches, it falls back
        /// to a position inside the method. A null method (for example no constructor) or a missing
        /// body or reader returns an empty DebugInfo.
        /// </summary>
        internal DebugInfo GetDebugInfoForMethod(MethodDefinition method, string referenced, bool allowFirstInstructionCheck)
        {
            DebugInfo info = new DebugInfo();
            if (method != null && method.Body != null && _reader != null)
            {
                // The reader needs to resolve IL offsets to Instruction objects, so a lookup by
                // offset is built first.
                Dictionary<int, Instruction> instructionByOffset = new Dictionary<int, Instruction>();
                foreach (Instruction i in method.Body.Instructions)
                {
                    instructionByOffset.Add(i.Offset, i);
                }
                // This attaches sequence points to the instructions of this body, which the
                // searches below rely on.
                _reader.Read(method.Body, offset => instructionByOffset[offset]);
                foreach (Instruction i in instructionByOffset.Values)
                {
                    if (i.Operand != null && !string.IsNullOrEmpty(i.Operand.ToString()))
                    {
                        string operandToString = CleanupOperandString(i.Operand.ToString());
                        if (operandToString.Contains(referenced))
                        {
                            // When the matching instruction has no sequence point of its own, the
                            // nearest earlier one is used instead.
                            if (i.SequencePoint != null)
                            {
                                info = GetInfoFromSequencePoint(i.SequencePoint);
                            }
                            else
                            {
                                //for some reason a calling instruction does not have its own seq point
                                if (i.Previous != null)
                                {
                                    //the sequence point may follow a template, in that case
                                    //the exact match instruction may not have a seq point and is hidden
                                    //gah!  Debug info can hide in mysterious places
                                    Instruction found = i.Previous;
                                    while (found != null)
                                    {
                                        if (found.SequencePoint != null)
                                        {
                                            info = GetInfoFromSequencePoint(found.SequencePoint);
                                            break;
                                        }
                                        found = found.Previous;
                                    }
                                }
                            }
                        }
                    }
                    // The scan stops only once a document is known. A match with no sequence point
                    // before it lets the search continue to later matches.
                    if (!string.IsNullOrEmpty(info.document))
                        break;
                }
                if (string.IsNullOrEmpty(info.document))
                {
                    if (allowFirstInstructionCheck)
                    {
                        //nothing found, fall back to the last instruction with a sequence point
                        //as a hail mary pass
                        foreach (Instruction i in instructionByOffset.Values)
                        {
                            if (i.SequencePoint != null)
                            {
                                info = GetInfoFromSequencePoint(i.SequencePoint);
                            }
                        }
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Finds which source document of a type refers to the referenced text. If the full name is
        /// not a type, the segment after the last '.' is dropped, so "Ns.Type.Method" falls back to
        /// "Ns.Type".
        /// </summary>
        internal DebugInfo GetDebugInfoForType(string from, string relation, string referenced)
        {
            TypeDefinition typedef = _assemblyDef.MainModule.GetType(from);
            //try without the method on the end of the fully qualified method name
            if (typedef == null)
            {
                typedef = _assemblyDef.MainModule.GetType(from.Substring(0, from.LastIndexOf('.')));
            }
            if (typedef == null || _reader == null)
            {
                return new DebugInfo();
            }
            //try the constructor first.
            DebugInfo info = GetDebugInfoForMethod(typedef.GetConstructors().FirstOrDefault(), referenced, true);
            //That failed, let's try looking the entire type.
            if (string.IsNullOrEmpty(info.document))
            {
                foreach (MethodDefinition m in typedef.Methods)
                {
                    info = GetDebugInfoForMethod(m, referenced, true);
                    if (!string.IsNullOrEmpty(info.document))
                        break;
                }
                foreach (PropertyDefinition p in typedef.Properties)
                {
                    if (!string.IsNullOrEmpty(info.document))
                        break;
                    // A property without a getter passes null, which GetDebugInfoForMethod turns
                    // into an empty result.
                    info = GetDebugInfoForMethod(p.GetMethod, referenced, true);
                }
            }
            // Only the document is meaningful for a type-level lookup, so line and column are
            // always cleared, also on a hit.
            info.line = 0;
            info.column = 0;
            return info;
        }
        /// <summary>
        /// Same search as the string overload on a resolved type, but it adds no check for a
        /// missing symbol reader. A missing reader still yields an empty result, since every method
        /// lookup checks it.
        /// </summary>
        internal DebugInfo GetDebugInfoForType(TypeDefinition typedef, string referenced)
        {
            //try the constructor first.
            DebugInfo info = GetDebugInfoForMethod(typedef.GetConstructors().FirstOrDefault(), referenced, true);
            //That failed, let's try looking the entire type.
            if (string.IsNullOrEmpty(info.document))
            {
                foreach (MethodDefinition m in typedef.Methods)
                {
                    info = GetDebugInfoForMethod(m, referenced, true);
                    if (!string.IsNullOrEmpty(info.document))
                        break;
                }
                if (string.IsNullOrEmpty(info.document))
                {
                    foreach (PropertyDefinition p in typedef.Properties)
                    {
                        if (!string.IsNullOrEmpty(info.document))
                            break;
                        info = GetDebugInfoForMethod(p.GetMethod, referenced, true);
                    }
                }
            }
            info.line = 0;
            info.column = 0;
            return info;
        }
        /// <summary>
        /// Copies the document URL and the start line and column of a sequence point into a
        /// DebugInfo.
        /// </summary>
        DebugInfo GetInfoFromSequencePoint(SequencePoint seqPoint)
        {
            DebugInfo info = new DebugInfo();
            info.document = seqPoint.Document.Url;
            info.line = seqPoint.StartLine;
            info.column = seqPoint.StartColumn;
            return info;
        }
    }

    /// <summary>
    /// Framework type source built by calling Register once per framework assembly. Afterwards it
    /// answers which namespaces are published, which are neither published nor internal, and where
    /// a type or the assembly attributes of a namespace live.
    /// </summary>
    class LoadFrameworkTypesFromInstall : ITypeSource
    {
        /// <summary>
        /// Maps each namespace to every registered assembly defining a top-level type in it, with
        /// each assembly listed at most once.
        /// </summary>
        Dictionary<string, List<AssemblyDefinition>> _assemblies = new Dictionary<string, List<AssemblyDefinition>>();
        Dictionary<string, bool> _decoratedNamespaceSet = new Dictionary<string, bool>();
        Dictionary<string, bool> _internalNamespaceSet = new Dictionary<string, bool>();
        /// <summary>
        /// Shared by all registered assemblies so that references between them resolve from the
        /// directories added in Register.
        /// </summary>
        DefaultAssemblyResolver _resolver = new DefaultAssemblyResolver();
        
        
        internal void Register(string assembly)
        {
            // Reading with the shared resolver lets later lookups through these definitions find
            // sibling assemblies.
            AssemblyDefinition definition = AssemblyDefinition.ReadAssembly(assembly, new ReaderParameters { AssemblyResolver = _resolver });

            string location = Path.GetDirectoryName(assembly);
            // Each directory is added to the search path only once, however many assemblies come
            // from it.
            if (Array.IndexOf(_resolver.GetSearchDirectories(), location) < 0)
            {
                _resolver.AddSearchDirectory(location);
            }
            foreach (CustomAttribute a in definition.CustomAttributes)
            {
                // The first constructor argument of an internal-namespace attribute is taken as
                // the namespace name. Such namespaces are recorded before this assembly's types
                // are scanned.
                if (SupportLevelProvider.IsInternalNamespaceAttribute(a))
                {
                    _internalNamespaceSet[(string)a.ConstructorArguments[0].Value] = true;
                }
            }
            foreach (TypeDefinition def in definition.MainModule.Types)
            {
                List<AssemblyDefinition> assemblies;
                if (!_assemblies.TryGetValue(def.Namespace, out assemblies))
                {
                    assemblies = new List<AssemblyDefinition>();
                    _assemblies[def.Namespace] = assemblies;
                }
                if (!assemblies.Contains(definition))
                {
                    assemblies.Add(definition);
                }
                // Once a namespace is known as decorated or internal, its later types skip the
                // attribute scan. A single published type is enough to mark a namespace.
                bool isDecoratedNamespace = _decoratedNamespaceSet.ContainsKey(def.Namespace);
                bool isInternalNamespace = _internalNamespaceSet.ContainsKey(def.Namespace);
                if (!isDecoratedNamespace && !isInternalNamespace)
                {
                    // look for PublishedTypeAttribute
                    foreach (CustomAttribute type_att in def.CustomAttributes)
                    {
                        if (SupportLevelProvider.IsPublishedAttribute(type_att))
                        {
                            // The key stored here comes from CheckSdkUsage.GetNameSpace rather
                            // than def.Namespace, so the namespace counted as published is
                            // whatever that helper returns.
                            _decoratedNamespaceSet[CheckSdkUsage.GetNameSpace(def)] = true;
                            break;
                        }
                    } // end each type attribute            
                } // end if no wrapping code as content is decorated already                    
            } // end of each type in framework assemblies
        }

        /// <summary>
        /// Lazily yields each indexed namespace that is in neither set. The result reflects the
        /// state at enumeration time, so Register calls should be finished first.
        /// </summary>
        public IEnumerable<string> NonDecoratedNamespaces()
        {
            foreach (string ns in _assemblies.Keys)
            {
                if (!_decoratedNamespaceSet.ContainsKey(ns) && !_internalNamespaceSet.ContainsKey(ns))
                    yield return ns;
            }
        }

        /// <summary>
        /// True only for namespaces marked through a published type attribute. Internal namespaces
        /// give false.
        /// </summary>
        public bool IsSdkNamespace(string ns)
        {
            return _decoratedNamespaceSet.ContainsKey(ns);
        }

        /// <summary>
        /// Searches the top-level types of each assembly holding the namespace. A match is either
        /// namespace plus simple name or a full name equal to "ns.type" or to type alone, so a
        /// fully qualified name also works. An unknown namespace throws KeyNotFoundException from
        /// the dictionary, and a known namespace without the type throws InvalidOperationException
        /// listing the searched assemblies.
        /// </summary>
        public TypeDefinition OpenType(string ns, string type)
        {
            foreach (AssemblyDefinition assembly in _assemblies[ns])
            {
                foreach (TypeDefinition t in assembly.MainModule.Types)
                {                
                    if (t.Namespace == ns && t.Name == type)
                        return t;
                    if (t.FullName == ns + "." + type || t.FullName == type)
                        return t;
                }
            }
            throw new InvalidOperationException(string.Format("Did not find type {0}.{1} in assembly {2}", ns, type, string.Join(", ", _assemblies[ns].Select(a => a.Name.FullName))));
        }

        /// <summary>
        /// Gathers the assembly-level attributes of every assembly holding the namespace into one
        /// new collection, once per assembly. An unregistered namespace throws
        /// KeyNotFoundException.
        /// </summary>
        public Collection<CustomAttribute> GetAssemblyAttributes(string @namespace)
        {
            Collection<CustomAttribute> attributes = new Collection<CustomAttribute>();
            foreach (AssemblyDefinition definition in _assemblies[@namespace])
            {
                foreach (CustomAttribute a in definition.CustomAttributes)
                {
                    attributes.Add(a);
                }
            }
            return attributes;
        }

        public IAssemblyResolver GetAssemblyResolver()
        {
            return _resolver;
        }
    }

    class Program
    {
        /// <summary>
        /// Returns 2 for a usage or argument error, 1 when the check fails, and 0 when it passes.
        /// </summary>
        public static int Main(string[] args)
        {
            CheckAddin check = new CheckAddin();
            foreach (string arg in args)
            {
                // Option names are matched case-insensitively, with '/' or '-' as prefix. Both
                // prefixes are nine characters long, so Substring(9) keeps only the path, and a
                // repeated install option overwrites the earlier one.
                if (arg.ToLower().StartsWith("/install:") || arg.ToLower().StartsWith("-install:"))
                {
                    check.InstallPath = arg.Substring(9);
                }
                else if (arg.ToLower().Equals("/ansysinternal") || arg.ToLower().Equals("-ansysinternal"))
                {
                    // The internal switch raises the allowed support level before the check runs,
                    // and may appear anywhere in the argument list.
                    check.AllowSupportLevel = SupportLevel.MelmedexInternal;
                }
                else if (check.AddinAssembly == null)
                {
                    // The first argument that is not an option becomes the add-in assembly. A
                    // second one ends the run with exit code 2.
                    check.AddinAssembly = arg;
                }
                else
                {
                    Console.WriteLine("Unexpected argument {0}", arg);
                    return 2;
                }
            }

            // Both an install directory and an add-in assembly are needed; the internal switch is
            // optional.
            if (check.InstallPath == null || check.AddinAssembly == null)
            {
                Console.WriteLine("Usage: CheckSdkUsage /install:<framework dir> [/ansysinternal] <addin.dll>");
                return 2;
            }

            bool success = check.Check();
            if (success == false)
                return 1;

            return 0;
        }
    }
}
