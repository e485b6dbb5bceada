/*
 * Checks an add-in assembly against a framework install. Check first registers every managed
 * assembly in the install directory as framework. It then scans the add-in with ScanAssembly,
 * using this class as the visitor. Each callback turns a reference into a type or member check.
 * References into framework assemblies are looked up for their support level. Any level above
 * AllowSupportLevel is printed with a source position when debug info has one, and counted. Check
 * succeeds only when the scan succeeded and nothing was counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Melviren.UpdateDictionary.AssemblyScan;

namespace Melviren.CheckSdkUsage
{
    static class CheckSdkUsage
    {
        /// <summary>The namespace a type stands in: a nested type's is that of the type that holds it.</summary>
        public static string GetNameSpace(TypeDefinition type)
        {
            // For Outer/Inner this climbs to Outer and returns Outer's namespace.
            while (type.DeclaringType != null)
            {
                type = type.DeclaringType;
            }
            return type.Namespace;
        }
    }

    /// <summary>
    /// Checks that an add-in only uses framework APIs at or below the allowed support level.
    /// </summary>
    class CheckAddin : ReferenceVisitorBase
    {
        /// <summary>
        /// InstallPath and AddinAssembly must be set before Check, which reads both.
        /// </summary>
        public string InstallPath;
        public SupportLevel AllowSupportLevel = SupportLevel.Sdk;
        public string AddinAssembly;

        /// <summary>
        /// Keyed by assembly simple name; used as a set.
        /// </summary>
        private Dictionary<string, bool> _frameworkAssemblies = new Dictionary<string, bool>();
        private SupportLevelProvider _provider;
        private DebugHelper _debugHelper;
        private int _reported;

        public bool Check()
        {
            LoadFrameworkTypesFromInstall framework = new LoadFrameworkTypesFromInstall();
            // Only files directly in InstallPath are tried. Non-.NET files throw
            // BadImageFormatException and are skipped; other exceptions propagate.
            foreach (string file in Directory.GetFiles(InstallPath))
            {
                AssemblyName name;
                try
                {
                    name = AssemblyName.GetAssemblyName(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                framework.Register(file);
                _frameworkAssemblies[name.Name] = true;
            }
            // Lets Cecil resolve the add-in's references into the install directory when framework
            // members are resolved.
            ReflectionHelpers.DefaultSearchPaths.Add(InstallPath);

            _provider = new SupportLevelProvider(framework);
            _debugHelper = new DebugHelper(AddinAssembly);
            bool scanned = new ScanAssembly(this).Scan(AddinAssembly);

            Console.WriteLine("{0} use(s) of APIs beyond support level {1} found in {2}", _reported, AllowSupportLevel, AddinAssembly);
            return scanned && _reported == 0;
        }

        private bool IsFrameworkType(TypeReference type)
        {
            TypeReference element = type.GetElementType();
            // A type defined in a loaded module has that module as its scope, so its assembly name
            // is taken. Otherwise the scope is an assembly reference whose Name is the simple
            // name. GetElementType first strips arrays and the like, so Canvas[] is checked as
            // Canvas.
            string assembly = element.Scope is ModuleDefinition ? element.Module.Assembly.Name.Name : element.Scope.Name;
            return _frameworkAssemblies.ContainsKey(assembly);
        }

        private void CheckType(TypeReference type, string user, string how, DebugHelper.DebugInfo where)
        {
            if (IsFrameworkType(type))
            {
                Report(_provider.TypeSupportLevel(type.GetElementType()), type.GetElementType().FullName, user, how, where);
            }
        }

        private void CheckMember(IMemberDefinition member, string user, string how, DebugHelper.DebugInfo where)
        {
            // A null member means the declaring type was not framework or Resolve found nothing;
            // neither is checked.
            if (member != null && IsFrameworkType(member.DeclaringType))
            {
                Report(_provider.MemberSupportLevel(member), member.DeclaringType.FullName + "." + member.Name, user, how, where);
            }
        }

        private void Report(SupportLevel level, string api, string user, string how, DebugHelper.DebugInfo where)
        {
            // Levels compare by enum value; anything at or below the allowed level is silent and
            // not counted.
            if (level <= AllowSupportLevel)
            {
                return;
            }
            string location = AddinAssembly;
            // Without a source document the location is just the add-in path; with one it reads
            // like Addin.cs(12,5).
            if (!string.IsNullOrEmpty(where.document))
            {
                location = string.Format("{0}({1},{2})", where.document, where.line, where.column);
            }
            Console.WriteLine("{0}: {1} {2} {3} ({4})", location, user, how, api, level);
            _reported++;
        }

        private DebugHelper.DebugInfo InMethod(MethodDefinition method, MemberReference referenced)
        {
            // The position is looked up inside the calling method, by the referenced member's
            // qualified name.
            return _debugHelper.GetDebugInfoForMethod(method, referenced.DeclaringType.FullName + "." + referenced.Name, true);
        }

        private DebugHelper.DebugInfo AtMember(IMemberDefinition member, TypeReference referenced)
        {
            return _debugHelper.GetDebugInfoForMember(member, referenced.FullName);
        }

        public override void OnMethodCall(MethodDefinition fromMethod, MethodReference toMethod, string context)
        {
            // Resolve is only attempted for framework types, so references elsewhere never need
            // resolving.
            CheckMember(IsFrameworkType(toMethod.DeclaringType) ? toMethod.Resolve() : null,
                context + "." + fromMethod.Name, "calls", InMethod(fromMethod, toMethod));
        }

        public override void OnFieldReference(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType, FieldReference toField, bool isSet)
        {
            CheckMember(IsFrameworkType(toType) ? toField.Resolve() : null,
                fromType.FullName + "." + fromMethod.Name, isSet ? "writes field" : "reads field", InMethod(fromMethod, toField));
        }

        public override void OnCatchOfType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType)
        {
            CheckType(toType, fromType.FullName + "." + fromMethod.Name, "catches", _debugHelper.GetDebugInfoForMethod(fromMethod, toType.FullName, true));
        }

        public override void OnBaseType(TypeDefinition fromType, TypeReference toType)
        {
            // Type-level references carry an empty DebugInfo, so their reports fall back to the
            // add-in path.
            CheckType(toType, fromType.FullName, "derives from", new DebugHelper.DebugInfo());
        }

        public override void OnInterfaceImplentation(TypeDefinition fromType, TypeReference toType)
        {
            CheckType(toType, fromType.FullName, "implements", new DebugHelper.DebugInfo());
        }

        public override void OnClassAttribute(TypeDefinition fromType, CustomAttribute attributeObj, string context)
        {
            CheckType(attributeObj.AttributeType, context, "is marked with", new DebugHelper.DebugInfo());
        }

        public override void OnBaseMember(TypeDefinition fromType, TypeReference baseType, IMemberDefinition member)
        {
            // member here is the base method that ScanAssembly matched, so the report names its
            // level, not the override's.
            CheckMember(member, fromType.FullName + "." + member.Name, "overrides", new DebugHelper.DebugInfo());
        }

        public override void OnMemberOfType(TypeDefinition fromType, IMemberDefinition member, TypeReference toType)
        {
            CheckType(toType, fromType.FullName + "." + member.Name, "is of type", AtMember(member, toType));
        }

        public override void OnMemberReturnType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType)
        {
            CheckType(toType, fromType.FullName + "." + fromMethod.Name, "returns", AtMember(fromMethod, toType));
        }

        public override void OnMethodParameter(TypeDefinition fromType, MethodDefinition fromMethod, ParameterDefinition parameter, TypeReference toType)
        {
            CheckType(toType, fromType.FullName + "." + fromMethod.Name, "takes a parameter of type", AtMember(fromMethod, toType));
        }

        public override void OnMemberAttribute(TypeDefinition fromType, IMemberDefinition fromMemember, CustomAttribute attrObj, string context)
        {
            CheckType(attrObj.AttributeType, context + "." + fromMemember.Name, "is marked with", AtMember(fromMemember, attrObj.AttributeType));
        }
    }
}
