/*
 * Assembly-level attribute naming a type that RunHelper creates and, if it implements
 * ICustomTypeHandler, registers before any processor runs.
 */
using System;

namespace Melviren.PreProcessFilesBuildTask {
    [AttributeUsage(AttributeTargets.Assembly)]
    internal class CustomTypeHandlerAttribute: Attribute{
        private Type _registeredHandler;

        public CustomTypeHandlerAttribute (System.Type typeHandler) {
            _registeredHandler = typeHandler;
        }

        public System.Type TypeHandler {
            get {
                return _registeredHandler;
            }
        }
    }
}
