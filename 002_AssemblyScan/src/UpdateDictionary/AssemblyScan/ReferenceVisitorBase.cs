using Mono.Cecil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    /// <summary>
    /// Every callback does nothing and IgnoreType returns false, so nothing is skipped by default
    /// and a subclass overrides only the events it needs. Because these are virtual rather than
    /// abstract, a callback added to IReferenceVisitor needs an implementation here only, not in
    /// each visitor derived from this class.
    /// </summary>
    public class ReferenceVisitorBase : IReferenceVisitor
    {
        // If the visitor wants to, this visitor can direct that certain types be ignored.
        public virtual bool IgnoreType(string type)
        {
            return false;
        }

        public virtual void OnMethodCall(MethodDefinition fromMethod, MethodReference toMethod, string context)
        {
            // Don't do anything.
        }

        public virtual void OnInterfaceImplentation(TypeDefinition fromType, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnBaseType(TypeDefinition fromType, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnBaseMember(TypeDefinition fromType, TypeReference baseType, IMemberDefinition member)
        {
            // Don't do anything.
        }

        public virtual void OnMemberOfType(TypeDefinition fromType, IMemberDefinition member, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnMemberReturnType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnMethodParameter(TypeDefinition fromType, MethodDefinition fromMethod, ParameterDefinition parameter, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnClassAttribute(TypeDefinition fromType, CustomAttribute attributeObj, string context)
        {
            // Don't do anything.
        }

        public virtual void OnMemberAttribute(TypeDefinition fromType, IMemberDefinition fromMemember, CustomAttribute attrObj, string context)
        {
            // Don't do anything.
        }

        public virtual void OnCatchOfType(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType)
        {
            // Don't do anything.
        }

        public virtual void OnFieldReference(TypeDefinition fromType, MethodDefinition fromMethod, TypeReference toType, FieldReference toField, bool isSet)
        {
            // Don't do anything.
        }
    }
}
