/*
 * Opens an assembly with Cecil and walks every type of its main module, calling the visitor for
 * each reference. For a type these are its base type and interfaces, then attributes, then field,
 * property and event types, then method signatures and bodies. Failures while reading a type or
 * method are printed and lower the result, and the scan goes on. Scan returns false if the
 * assembly cannot be read or any type or method failed.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    /// <summary>
    /// Walks every type of an assembly and tells the visitor of each reference that its members make.
    /// </summary>
    public class ScanAssembly
    {
        private readonly IReferenceVisitor _visitor;
        /// <summary>
        /// Set to true at the start of each Scan and cleared by any type or method that throws.
        /// </summary>
        private bool _success;

        public ScanAssembly(IReferenceVisitor visitor)
        {
            _visitor = visitor;
        }

        public bool Scan(string path)
        {
            AssemblyDefinition assembly;
            try
            {
                // An unreadable assembly is printed and returns false before any visitor call.
                assembly = ReflectionHelpers.OpenAssembly(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot read assembly {0}: {1}", path, ex.Message);
                return false;
            }

            _success = true;
            // Cecil's GetTypes includes nested types, so each is visited as a type of its own.
            foreach (TypeDefinition type in assembly.MainModule.GetTypes())
            {
                // IgnoreType receives the short name, not the namespace-qualified one.
                if (_visitor.IgnoreType(type.Name))
                {
                    continue;
                }
                try
                {
                    ScanType(type);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error scanning type {0}: {1}", type.FullName, ex.Message);
                    _success = false;
                }
            }
            return _success;
        }

        private void ScanType(TypeDefinition type)
        {
            // The full type name serves as the context for attribute and call callbacks.
            string context = type.FullName;
            if (type.BaseType != null)
            {
                _visitor.OnBaseType(type, type.BaseType);
            }
            foreach (TypeReference iface in type.Interfaces)
            {
                _visitor.OnInterfaceImplentation(type, iface);
            }
            foreach (CustomAttribute attr in type.CustomAttributes)
            {
                _visitor.OnClassAttribute(type, attr, context);
            }
            foreach (FieldDefinition field in type.Fields)
            {
                ScanMember(type, field, field.FieldType);
            }
            foreach (PropertyDefinition property in type.Properties)
            {
                ScanMember(type, property, property.PropertyType);
            }
            foreach (EventDefinition ev in type.Events)
            {
                ScanMember(type, ev, ev.EventType);
            }
            foreach (MethodDefinition method in type.Methods)
            {
                // A per-method catch lets one bad method leave the type's other methods scanned.
                try
                {
                    ScanMethod(type, method, context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error scanning method {0}.{1}: {2}", type.FullName, method.Name, ex.Message);
                    _success = false;
                }
            }
        }

        private void ScanMember(TypeDefinition type, IMemberDefinition member, TypeReference memberType)
        {
            foreach (CustomAttribute attr in member.CustomAttributes)
            {
                // Fields, properties and events pass the type's full name as context.
                _visitor.OnMemberAttribute(type, member, attr, type.FullName);
            }
            _visitor.OnMemberOfType(type, member, memberType);
        }

        private void ScanMethod(TypeDefinition type, MethodDefinition method, string context)
        {
            foreach (CustomAttribute attr in method.CustomAttributes)
            {
                _visitor.OnMemberAttribute(type, method, attr, context);
            }
            _visitor.OnMemberReturnType(type, method, method.ReturnType);
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                _visitor.OnMethodParameter(type, method, parameter, parameter.ParameterType);
            }
            // The body first: a base type that can't be resolved must not cost its calls.
            if (method.HasBody)
            {
                ScanBody(type, method, context);
            }
            // Virtual without NewSlot is an override, reusing a slot from a base type.
            if (method.IsVirtual && !method.IsNewSlot)
            {
                ReportOverriddenMember(type, method);
            }
        }

        private void ScanBody(TypeDefinition type, MethodDefinition method, string context)
        {
            // ldftn and ldvirtftn take a method's address, for example to build a delegate, so
            // they are reported like calls.
            foreach (Instruction inst in method.Body.Instructions)
            {
                switch (inst.OpCode.Code)
                {
                    case Code.Call:
                    case Code.Callvirt:
                    case Code.Newobj:
                    case Code.Ldftn:
                    case Code.Ldvirtftn:
                        _visitor.OnMethodCall(method, (MethodReference)inst.Operand, context);
                        break;
                    case Code.Ldfld:
                    case Code.Ldflda:
                    case Code.Ldsfld:
                    case Code.Ldsflda:
                    case Code.Stfld:
                    case Code.Stsfld:
                        FieldReference field = (FieldReference)inst.Operand;
                        // Only stfld and stsfld count as writes; taking a field's address with
                        // ldflda counts as a read.
                        bool isSet = inst.OpCode.Code == Code.Stfld || inst.OpCode.Code == Code.Stsfld;
                        _visitor.OnFieldReference(type, method, field.DeclaringType, field, isSet);
                        break;
                }
            }
            foreach (ExceptionHandler handler in method.Body.ExceptionHandlers)
            {
                // Only catch clauses name a type; finally, fault and filter handlers carry none.
                if (handler.HandlerType == ExceptionHandlerType.Catch)
                {
                    _visitor.OnCatchOfType(type, method, handler.CatchType);
                }
            }
        }

        // Finds the virtual method of a base type that method overrides.
        private void ReportOverriddenMember(TypeDefinition type, MethodDefinition method)
        {
            // Walks up the base chain and stops silently at the first base that cannot be
            // resolved. Only the nearest matching virtual method is reported.
            for (TypeReference baseRef = type.BaseType; baseRef != null; )
            {
                TypeDefinition baseDef = baseRef.Resolve();
                if (baseDef == null)
                {
                    return;
                }
                foreach (MethodDefinition candidate in baseDef.Methods)
                {
                    // Matched by name and parameter type names; return types are not compared.
                    if (candidate.IsVirtual && candidate.Name == method.Name && SameParameters(candidate, method))
                    {
                        _visitor.OnBaseMember(type, baseRef, candidate);
                        return;
                    }
                }
                baseRef = baseDef.BaseType;
            }
        }

        private static bool SameParameters(MethodDefinition a, MethodDefinition b)
        {
            // Parameter types compare by full name position by position. (string, int) never
            // matches (int, string).
            if (a.Parameters.Count != b.Parameters.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Parameters.Count; i++)
            {
                if (a.Parameters[i].ParameterType.FullName != b.Parameters[i].ParameterType.FullName)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
