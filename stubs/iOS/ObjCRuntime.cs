// Stand-in for ObjCRuntime's IManagedRegistrar, the interface that the build-generated
// __Registrar__ class implements to tell the runtime which managed types wrap which. No
// Objective-C runtime is here: nothing calls it.
using System;
using System.Collections.Generic;

namespace ObjCRuntime
{
    public interface IManagedRegistrar
    {
        void RegisterWrapperTypes(Dictionary<RuntimeTypeHandle, RuntimeTypeHandle> type);
    }
}
