/*
 * Declares the callbacks a scanner can call for each reference from a defined type or method to
 * another type, method, field or attribute. The source is passed as a Cecil definition and the
 * target as a reference. ReferenceVisitorBase implements every callback as a no-op and IgnoreType
 * as false, so a visitor overrides only the callbacks it needs.
 */
using Mono.Cecil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    public interface IReferenceVisitor
    {
        /// <summary>
        /// Takes the type as a string, not as a Cecil reference.
        /// </summary>
        bool IgnoreType(string type);
        void OnMethodCall(MethodDefinition fromMethod, MethodReference toMethod, string context);
        void OnInterfaceImplentation(TypeDefinition fromType, TypeReference toType);
        void OnBaseType(TypeDefinition fromType, TypeReference toType);
        void OnBaseMember(TypeDefinition fromType, TypeReference baseType, IMemberDefinition member);
        void OnMemberOfType(TypeDefinition fromType, IMemberDefinition member, TypeReference toType);
        void OnMemberReturnType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType);
        void OnMethodParameter(TypeDefinition fromType, MethodDefinition fromMethod, ParameterDefinition parameter, TypeReference toType);
        void OnClassAttribute(TypeDefinition fromType, CustomAttribute attributeObj, string context);
        void OnMemberAttribute(TypeDefinition fromType, IMemberDefinition fromMemember, CustomAttribute attrObj, string context);
        void OnCatchOfType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType);
        void OnFieldReference(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType, FieldReference toField, bool isSet);
    }
}
