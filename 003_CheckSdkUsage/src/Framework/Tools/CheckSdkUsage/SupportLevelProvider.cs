/*
 * Works out how widely a type or member of a .NET assembly may be used, reading Mono.Cecil
 * metadata through an ITypeSource. Every path first asks whether the namespace is named by an
 * InternalNamespace assembly attribute, which forces FrameworkInternal. Otherwise the Published
 * attribute on the declaring type and the one on the member are each read, and the numerically
 * higher SupportLevel wins, so a member never rates less constrained than its type. Lookups by
 * name string or by reflection MemberInfo first open the declaring type from the source and find
 * the matching Cecil definition, then hand it to the definition overloads. A missing type or
 * member raises InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using System.Reflection;

namespace Melviren.CheckSdkUsage
{
    public enum AssemblyType
    {
        Framework,
        CoreAddin,
        Addin
    }

    /// <summary>
    /// Interface allowing SupportLevelProvider to access Cecil TypeDefinition objects from some source
    /// </summary>
    public interface ITypeSource
    {
        /// <summary>
        /// Returns the Cecil definition of the named type. The string-based entry points treat a
        /// null result as a missing type and throw.
        /// </summary>
        TypeDefinition OpenType(string @namespace, string type);
        /// <summary>
        /// Supplies the assembly-level attributes consulted for a namespace. IsInternalNamespace
        /// scans these for InternalNamespace markers whose argument equals that namespace.
        /// </summary>
        Collection<CustomAttribute> GetAssemblyAttributes(string @namespace);

        IAssemblyResolver GetAssemblyResolver();
    }


    /// <summary>
    /// Helper class for calculating support level for types and members of .NET assemblies 
    /// </summary>
    /// <remarks>
    /// The support level of a member or type is determined by the "Published" attribute assigned to the 
    /// member or type, and if the namespace is marked internal by an "InternalNamespace" assembly attribute
    /// then the member is determined to be FrameworkInternal
    /// </remarks>
    public class SupportLevelProvider
    {
        /// <summary>
        /// The only state of the provider. Every type lookup and assembly-attribute read goes
        /// through it, so results depend on what this source can open.
        /// </summary>
        readonly ITypeSource _source;

        public SupportLevelProvider(ITypeSource source)
        {
            _source = source;
        }

        public SupportLevel TypeSupportLevel(string @namespace, string type)
        {
            // The namespace is checked before the type is opened, so a type in an internal
            // namespace gets FrameworkInternal even if the source cannot open it.
            if (IsInternalNamespace(@namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            TypeDefinition typeDef = this._source.OpenType(@namespace, type);
            if (typeDef == null)
            {
                throw new InvalidOperationException(string.Format("Error getting type definition for type {0} . {1}", @namespace, type));
            }
            return this.TypeSupportLevel(typeDef);
        }

        public SupportLevel TypeSupportLevel(string fullTypeName)
        {
            // Splits at the last dot: "A.B.Foo" gives namespace "A.B" and type "Foo". With no dot
            // LastIndexOf returns -1, so Math.Max makes the namespace "" and -1 + 1 = 0 keeps the
            // whole string as the type name.
            int indexLastDot = fullTypeName.LastIndexOf('.');
            return this.TypeSupportLevel(fullTypeName.Substring(0, Math.Max(indexLastDot, 0)), fullTypeName.Substring(indexLastDot + 1));
        } 

        public SupportLevel TypeSupportLevel(TypeDefinition typedef)
        {
            if (IsInternalNamespace(typedef.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            // A type's level comes from its own attributes only, passed as a single collection.
            return this.combinedSupportLevelFromAttributes(typedef.CustomAttributes);
        }

         public SupportLevel TypeSupportLevel(TypeReference typeref)
        {
            if (IsInternalNamespace(typeref.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            // The reference is resolved to its definition because custom attributes are only read
            // from definitions.
            return this.combinedSupportLevelFromAttributes(typeref.Resolve().CustomAttributes);
         }

        /// <summary>
        /// Each collection is scored on its own from its first Published attribute, then folded
        /// into the running result with mostConstrained. Members pass the declaring type's
        /// collection first and their own second. Example: type Published(MelmedexInternal) and
        /// member Published() with no arguments gives max(1, 0) = MelmedexInternal.
        /// </summary>
        private SupportLevel combinedSupportLevelFromAttributes(params Collection<CustomAttribute>[] customAttributeCollections)
        {
            // Starts at Sdk, the least constrained value, so with no collections passed the result
            // is Sdk.
            SupportLevel combinedLevel = SupportLevel.Sdk;

            foreach (Collection<CustomAttribute> customAttributeCollection in customAttributeCollections)
            {
                // A collection with no Published attribute counts as FrameworkInternal.
                SupportLevel level = SupportLevel.FrameworkInternal;
                foreach (CustomAttribute attr in customAttributeCollection)
                {
                    if (IsPublishedAttribute(attr))
                    {
                        // A named Level value takes precedence over a constructor argument, and a
                        // bare Published means Sdk. The raw stored value is cast straight to
                        // SupportLevel, so it relies on this enum's numbering matching the
                        // attribute's enum.
                        if (attr.Fields.Any(f => f.Name == "Level"))
                        {
                            level = (SupportLevel)attr.Fields.First(f => f.Name == "Level").Argument.Value;
                        }
                        else if (attr.ConstructorArguments.Count > 0)
                        {
                            level = (SupportLevel)attr.ConstructorArguments[0].Value;
                        }
                        else
                        {
                            level = SupportLevel.Sdk;
                        }
                        break;
                    }
                }
                combinedLevel = mostConstrained(combinedLevel, level);
                // Stops early once FrameworkInternal is reached, skipping the remaining
                // collections.
                if (combinedLevel == SupportLevel.FrameworkInternal)
                {
                    break;
                }
            }
            return combinedLevel;
        }

        public static bool IsPublishedAttribute(CustomAttribute attr)
        {
            // Matches by the full name of the attribute's declaring type, accepting either the
            // Melmedex.Utilities.Sdk attribute or the test copy, so no reference to either
            // assembly is needed.
            String attributeTypeName = attr.Constructor.DeclaringType.FullName;
            return attributeTypeName == "Melmedex.Utilities.Sdk.PublishedAttribute" || attributeTypeName == "Melviren.CheckSdkUsage.Tests.PublishedAttribute";
        }

        public static bool IsInternalNamespaceAttribute(CustomAttribute attr)
        {
            String attributeTypeName = attr.Constructor.DeclaringType.FullName;
            return attributeTypeName == "Melmedex.Utilities.Sdk.InternalNamespaceAttribute" || attributeTypeName == "Melviren.CheckSdkUsage.Tests.InternalNamespaceAttribute";
        }

        /// <summary>
        /// Relies on declaration order: Sdk=0, MelmedexInternal=1, FrameworkInternal=2,
        /// AssemblyInternal=3, Unknown=4, and the larger value is kept. Example: (Sdk,
        /// FrameworkInternal) gives FrameworkInternal.
        /// </summary>
        private SupportLevel mostConstrained(SupportLevel combinedLevel, SupportLevel level)
        {
            if (level > combinedLevel)
                combinedLevel = level;
            return combinedLevel;
        }

        public SupportLevel MemberSupportLevel(string @namespace, string type, string member)
        {
            // Searches by member name in a fixed order (constructors, methods, events, fields,
            // properties), and the first category with any name match decides the result.
            if (IsInternalNamespace(@namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            TypeDefinition typeDef = this._source.OpenType(@namespace, type);
            if (typeDef == null)
            {
                throw new InvalidOperationException(string.Format("Error getting type definition for type {0} . {1}", @namespace, type));
            }

            // when looking for .ctor, the first constructor is used
            if (member == ".ctor") 
            {
                // Returns on the first iteration, so only the first constructor counts. A type
                // with no constructors falls through to the method search by the name ".ctor".
                foreach (MethodDefinition mdef in typeDef.GetConstructors())
                {
                    return this.MemberSupportLevel(mdef);
                }
            }

            List<IMemberDefinition> matches = new List<IMemberDefinition>();
            SupportLevel level;

            // check methods...
            foreach (MethodDefinition mdef in typeDef.Methods)
            {
                if (mdef.Name == member)
                {
                    matches.Add(mdef);
                }
            }
            // If any method has this name, the search ends here, even when an event, field or
            // property shares the name.
            if (CalculateSupportLevel(matches, member, out level))
            {
                return level;
            }

            // check events...
            matches.Clear();
            foreach (EventDefinition edef in typeDef.Events)
            {
                if (edef.Name == member)
                {
                    matches.Add(edef);
                }
            }
            if (CalculateSupportLevel(matches, member, out level))
            {
                return level;
            }

            // check fields...
            matches.Clear();
            foreach (FieldDefinition fdef in typeDef.Fields)
            {
                if (fdef.Name == member)
                {
                    matches.Add(fdef);
                }
            }
            if (CalculateSupportLevel(matches, member, out level))
            {
                return level;
            }

            // check properties...
            matches.Clear();
            foreach (PropertyDefinition pdef in typeDef.Properties)
            {
                if (pdef.Name == member)
                {
                    matches.Add(pdef);
                }
            }
            if (CalculateSupportLevel(matches, member, out level))
            {
                return level;
            }

            throw new InvalidOperationException(string.Format("Member {0} not found on type {1}.{2}", member, @namespace, type));
        }

        /// <summary>
        /// Combines all same-named matches, such as overloads, by taking the least constrained
        /// level among them. Example: overloads rated FrameworkInternal and Sdk give Sdk. It
        /// returns false only for no matches or an unrecognised member kind. When every match rates
        /// Unknown, it returns true with Unknown.
        /// </summary>
        private bool CalculateSupportLevel(List<IMemberDefinition> matches, string member, out SupportLevel supportLevel)
        {
            bool sdkFound = false;
            bool melmedexInternalFound = false;
            bool frameworkInternalFound = false;
            bool assemblyInternalFound = false;
            supportLevel = SupportLevel.Unknown;
            
            if (matches.Count == 0)
                return false;

            SupportLevel level = SupportLevel.Unknown;
            foreach (IMemberDefinition imdef in matches)
            {
                if (imdef is MethodDefinition)
                {
                    // Each match is rated through the typed overload, which folds in the declaring
                    // type's Published attribute.
                    level = MemberSupportLevel((MethodDefinition)imdef);
                }
                else if (imdef is EventDefinition)
                {
                    level = MemberSupportLevel((EventDefinition)imdef);
                }
                else if (imdef is PropertyDefinition)
                {
                    level = MemberSupportLevel((PropertyDefinition)imdef);
                }
                else if (imdef is FieldDefinition)
                {
                    level = MemberSupportLevel((FieldDefinition)imdef);
                }
                else
                {
                    // An unrecognised member kind abandons the whole category, and the caller
                    // moves on to the next one.
                    return false;
                }

                switch (level)
                {
                    case SupportLevel.Sdk:
                        sdkFound = true;
                        break;
                    case SupportLevel.MelmedexInternal:
                        melmedexInternalFound = true;
                        break;
                    case SupportLevel.AssemblyInternal:
                        assemblyInternalFound = true;
                        break;
                    case SupportLevel.FrameworkInternal:
                        frameworkInternalFound = true;
                        break;
                }
            }
            // Checked from least to most constrained, so a single Sdk match is enough to make the
            // whole name Sdk.
            if (sdkFound)
            { supportLevel = SupportLevel.Sdk; }
            else if (melmedexInternalFound)
            { supportLevel = SupportLevel.MelmedexInternal; }
            else if (frameworkInternalFound == true)
            { supportLevel = SupportLevel.FrameworkInternal; }
            else if (assemblyInternalFound == true)
            { supportLevel = SupportLevel.AssemblyInternal; }

            return true;
        }

        public SupportLevel MemberSupportLevel(string fullTypeName, string member)
        {
            int indexLastDot = fullTypeName.LastIndexOf('.');
            // Same last-dot split as TypeSupportLevel(string), so "Ns.Type" gives namespace "Ns"
            // and type "Type".
            return this.MemberSupportLevel(fullTypeName.Substring(0, Math.Max(indexLastDot, 0)), fullTypeName.Substring(indexLastDot + 1), member);
        }

        public SupportLevel MemberSupportLevel(FieldDefinition field)
        {
            if (IsInternalNamespace(field.DeclaringType.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }
            
            // The field's level is the more constrained of its own Published attribute and its
            // declaring type's.
            return combinedSupportLevelFromAttributes(field.DeclaringType.CustomAttributes, field.CustomAttributes);
        }

        public SupportLevel MemberSupportLevel(MethodDefinition method)
        {
            if (IsInternalNamespace(method.DeclaringType.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            // Accessors carry no Published attribute of their own in this scheme. Their level
            // comes from the owning property or event combined with the type, and the accessor's
            // own attributes are ignored.
            if (method.IsGetter || method.IsSetter)
            {
                // this method is a getter or setter for a property, so get the property support level, combined with the type's.
                // The get/set methods are named "get_/set_PropertyName' so snip off the get_/set_
                string propertyName = method.Name.Substring(4); // "get_",""set_".
                // Reopens the declaring type through the source to list its properties. Example:
                // "get_Count" becomes "Count", which must match a property name exactly or the
                // method throws.
                TypeDefinition decl = _source.OpenType(method.DeclaringType.Namespace, method.DeclaringType.Name);
                foreach (PropertyDefinition p in decl.Properties)
                {
                    if (p.Name == propertyName)
                    {
                        return combinedSupportLevelFromAttributes(method.DeclaringType.CustomAttributes, p.CustomAttributes);
                    }
                }
                throw new InvalidOperationException(String.Format("Cannot find property for getter/setter {0}.{1}", method.DeclaringType.FullName, method.Name));
            }
            else if (method.IsAddOn || method.IsRemoveOn)
            {
                // this method has is an addon or removeOn event, so get the event support level, combined with the type's.
                // The add/remove methods are named like "add_EventName" or "remove_EventName", so snip off the add_/remove_
                int prefixlength = method.IsAddOn ? 4 : 7; // "add_" or "remove_"
                // Example: "remove_Changed" minus 7 characters gives "Changed", and "add_Changed"
                // minus 4 gives the same event name.
                string eventName = method.Name.Substring(prefixlength);
                TypeDefinition decl = _source.OpenType(method.DeclaringType.Namespace, method.DeclaringType.Name);
                foreach (EventDefinition e in decl.Events)
                {
                    if (e.Name == eventName)
                    {
                        return combinedSupportLevelFromAttributes(method.DeclaringType.CustomAttributes, e.CustomAttributes);
                    }
                }
                throw new InvalidOperationException(String.Format("Cannot find event for add/remove {0}.{1}", method.DeclaringType.FullName, method.Name));
            }
            else
            {
                // Ordinary methods, constructors included, combine the type's attributes with the
                // method's own.
                return combinedSupportLevelFromAttributes(method.DeclaringType.CustomAttributes, method.CustomAttributes);
            }
        }

        public SupportLevel MemberSupportLevel(PropertyDefinition property)
        {
            if (IsInternalNamespace(property.DeclaringType.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            return combinedSupportLevelFromAttributes(property.DeclaringType.CustomAttributes, property.CustomAttributes);
        }

        public SupportLevel MemberSupportLevel(EventDefinition eventDefinition)
        {
            if (IsInternalNamespace(eventDefinition.DeclaringType.Namespace))
            {
                return SupportLevel.FrameworkInternal;
            }

            return combinedSupportLevelFromAttributes(eventDefinition.DeclaringType.CustomAttributes, eventDefinition.CustomAttributes);
        }

        /// <summary>
        /// Dispatches to the typed overload. Any other member kind, such as a nested type, yields
        /// Unknown rather than throwing.
        /// </summary>
        public SupportLevel MemberSupportLevel(IMemberDefinition memberDefinition)
        {
            if (memberDefinition is MethodDefinition)
            {
                return MemberSupportLevel(memberDefinition as MethodDefinition);
            }
            else if (memberDefinition is PropertyDefinition)
            {
                return MemberSupportLevel(memberDefinition as PropertyDefinition);
            }
            else if (memberDefinition is FieldDefinition)
            {
                return MemberSupportLevel(memberDefinition as FieldDefinition);
            }
            else if (memberDefinition is EventDefinition)
            {
                return MemberSupportLevel(memberDefinition as EventDefinition);
            }
            else
            {
                return SupportLevel.Unknown;
            }
        }

        /// <summary>
        /// Uses an exact string comparison with the attribute's first constructor argument.
        /// Example: a marker for "A.B" makes "A.B" internal but leaves "A.B.C" and "A" unmarked.
        /// </summary>
        private bool IsInternalNamespace(string ns)
        {
            foreach (CustomAttribute attr in _source.GetAssemblyAttributes(ns))
            {
                if (IsInternalNamespaceAttribute(attr)
                    && (string)attr.ConstructorArguments[0].Value == ns)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a dotted type name in Cecil's form from a reflection member, for use with
        /// OpenType.
        /// </summary>
        public string GetMemberTypeFullName(MemberInfo member)
        {
            var fn = member.DeclaringType.FullName ?? "";
            // FullName is null for some open generic types, and for closed generic types it embeds
            // assembly-qualified type arguments that include a PublicKeyToken. Either way it falls
            // back to Namespace.Name, e.g. "System.Collections.Generic.List`1".
            if (string.IsNullOrEmpty(fn) || fn.Contains("PublicKey"))
                fn = string.Format("{0}.{1}", member.DeclaringType.Namespace, member.DeclaringType.Name);

            // Reflection separates nested types with '+', Cecil with '/': "Ns.Outer+Inner" becomes
            // "Ns.Outer/Inner".
            return fn.Replace("+", "/");
        }

        public string GetMemberTypeName(MemberInfo member)
        {
            string fn = GetMemberTypeFullName(member);
            // Takes the text after the last dot, e.g. "Ns.Outer/Inner" gives "Outer/Inner".
            return fn.Substring(fn.LastIndexOf('.') + 1);
        }

        public string GetMemberTypeNamespace(MemberInfo member)
        {
            string fn = GetMemberTypeFullName(member);
            // Takes the text before the last dot, or "" when there is none.
            return fn.Substring(0, Math.Max(fn.LastIndexOf('.'), 0));
        }

        /// <summary>
        /// Gets the support level for a given field on managed member.
        /// </summary>
        /// <param name="fieldInfo">The field info.</param>
        /// <returns></returns>
        public SupportLevel MemberSupportLevel(FieldInfo fieldInfo)
        {
            FieldDefinition fieldDef = null;
            // The first field of the opened type with the same name is taken. Found throws if none
            // matches.
            TypeDefinition typeDef = _source.OpenType(GetMemberTypeNamespace(fieldInfo), GetMemberTypeName(fieldInfo));
            foreach (FieldDefinition f in typeDef.Fields)
            {
                if (f.Name == fieldInfo.Name)
                {
                    fieldDef = f;
                    break;
                }
            }
            return this.MemberSupportLevel(Found(fieldDef, fieldInfo, typeDef));
        }

        /// <summary>
        /// Gets the support level for a given managed property on a type.
        /// </summary>
        /// <param name="propertyInfo">The property info.</param>
        /// <returns></returns>
        public SupportLevel MemberSupportLevel(PropertyInfo propertyInfo)
        {
            PropertyDefinition propertyDef = null;
            // The type is opened from DeclaringType.Namespace and Name directly rather than
            // through the GetMemberType helpers, so no '+' replacement or FullName fallback
            // applies here.
            TypeDefinition typeDef = _source.OpenType(propertyInfo.DeclaringType.Namespace, propertyInfo.DeclaringType.Name);
            foreach (PropertyDefinition p in typeDef.Properties)
            {
                if (p.Name == propertyInfo.Name)
                {
                    propertyDef = p;
                    break;
                }
            }
            return this.MemberSupportLevel(Found(propertyDef, propertyInfo, typeDef));
        }

        /// <summary>
        /// Gets the support level for a given managed event on a type.
        /// </summary>
        /// <param name="eventInfo">The event info.</param>
        /// <returns></returns>
        public SupportLevel MemberSupportLevel(EventInfo eventInfo)
        {
            EventDefinition eventDef = null;
            TypeDefinition typeDef = _source.OpenType(eventInfo.DeclaringType.Namespace, eventInfo.DeclaringType.Name);
            foreach (EventDefinition e in typeDef.Events)
            {
                if (e.Name == eventInfo.Name)
                {
                    eventDef = e;
                    break;
                }
            }
            return this.MemberSupportLevel(Found(eventDef, eventInfo, typeDef));
        }

        /// <summary>
        /// Gets the support level for a managed method on a type.
        /// </summary>
        /// <param name="methodInfo"></param>
        /// <returns></returns>
        public SupportLevel MemberSupportLevel(MethodInfo methodInfo)
        {
            TypeDefinition typeDef = _source.OpenType(GetMemberTypeNamespace(methodInfo), GetMemberTypeName(methodInfo));
            // Matches on name plus parameter types so that overloads are told apart.
            MethodDefinition methodDef = SearchForMethod(typeDef, methodInfo);

            //To get generic method parameters, we need to get the corresponding method from the generic definition.
            if (methodDef == null && methodInfo.DeclaringType.IsGenericType)
            {
                // On a closed generic type, reflection reports concrete parameter types that need
                // not match Cecil's open ones. The generic definition's methods carry the open
                // types, so the one sharing this method's MetadataToken is searched for again.
                Type type = methodInfo.DeclaringType.GetGenericTypeDefinition();

                foreach (MethodInfo m in type.GetMethods())
                {
                    if (m.MetadataToken == methodInfo.MetadataToken)
                    {
                        methodDef = SearchForMethod(typeDef, m);
                    }
                }
            }

            return this.MemberSupportLevel(Found(methodDef, methodInfo, typeDef));
        }

        /// <summary>
        /// Turns a failed lookup into an InvalidOperationException naming the member and type.
        /// Otherwise it passes the definition through unchanged.
        /// </summary>
        private static T Found<T>(T definition, MemberInfo member, TypeDefinition typeDef) where T : class
        {
            if (definition == null)
            {
                throw new InvalidOperationException(string.Format("Member {0} not found on type {1}", member.Name, typeDef.FullName));
            }
            return definition;
        }

        /// <summary>
        /// Returns the first method with the same name and matching parameters, or null when none
        /// matches.
        /// </summary>
        private MethodDefinition SearchForMethod(TypeDefinition typeDef, MethodInfo methodInfo)
        {
            MethodDefinition methodDef = null;
            foreach (MethodDefinition m in typeDef.Methods)
            {
                if (m.Name == methodInfo.Name && HasMatchingParameters(m, methodInfo.GetParameters()))
                {
                    methodDef = m;
                    break;
                }
            }

            return methodDef;
        }

        /// <summary>
        /// Gets the support level for a managed constructor on a type.
        /// </summary>
        /// <param name="constructorInfo">The constructor info.</param>
        /// <returns></returns>
        public SupportLevel MemberSupportLevel(ConstructorInfo constructorInfo)
        {
            MethodDefinition methodDef = null;
            TypeDefinition typeDef = _source.OpenType(GetMemberTypeNamespace(constructorInfo), GetMemberTypeName(constructorInfo));
            // Constructors are matched by name, which is ".ctor" or ".cctor" in both APIs, and by
            // parameter types.
            foreach (MethodDefinition m in typeDef.GetConstructors())
            {
                if (m.Name == constructorInfo.Name && HasMatchingParameters(m, constructorInfo.GetParameters()))
                {
                    methodDef = m;
                    break;
                }
            }
            return this.MemberSupportLevel(Found(methodDef, constructorInfo, typeDef));
        }

        /// <summary>
        /// Determines if the given method has parameters matching the given ones.
        /// </summary>
        /// <param name="methodDefinition">The method definition.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        private bool HasMatchingParameters(MethodDefinition methodDefinition, ParameterInfo[] parameters)
        {
            // Requires equal parameter counts. With zero parameters on both sides this is true at
            // once and the loop never runs.
            bool ok = false;
            if (methodDefinition.Parameters.Count == parameters.Length)
            {
                ok = true;
                // The loop stops at the first parameter that fails to match.
                for (int i = 0; ok && i < parameters.Length; i++)
                {
                    // The reflection name is converted to Cecil's form ('+' to '/' and
                    // "[TKey,TValue]" to "<TKey,TValue>") before comparing. A parameter whose
                    // reflection FullName is null is accepted without any comparison.
                    if (parameters[i].ParameterType.FullName != null && 
                        (parameters[i].ParameterType.FullName.Replace("+", "/")
                        .Replace("[TKey,TValue]", "<TKey,TValue>") != methodDefinition.Parameters[i].ParameterType.FullName))
                    {
                        ok = false;
                        if (parameters[i].ParameterType.IsGenericType ||
                            parameters[i].ParameterType.IsGenericParameter ||
                            parameters[i].ParameterType.IsByRef)
                        {
                            // For generic, generic-parameter and by-ref types, the full names can
                            // differ in form, so equal short names are accepted. Example: a closed
                            // List<int> parameter has Name "List`1" in both APIs.
                            if (parameters[i].ParameterType.Name == methodDefinition.Parameters[i].ParameterType.Name)
                            {
                                ok = true;
                            }
                        }
                        
                    }
                }
            }
            return ok;
        }
    }
}
