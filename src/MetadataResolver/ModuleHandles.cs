using System;

namespace MetadataResolver
{
    internal static class ModuleHandles
    {
        /// <summary>
        /// The handle of the type that a metadata token of this module names.
        /// </summary>
        public static RuntimeTypeHandle ResolveTypeHandle(int metadataToken)
        {
            return typeof(ModuleHandles).Module.ResolveType(metadataToken).TypeHandle;
        }
    }
}
