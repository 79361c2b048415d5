/*
 * Loads an assembly from a path in the app domain hosting this MarshalByRefObject; load failures
 * surface as InvalidOperationException wrapping the cause.
 */
using System;
using System.Reflection;

namespace Xlights.Utilities
{
    class ProxyDomain : MarshalByRefObject
    {
        //This runs in the child app domain
        public Assembly GetAssembly(string assemblyPath)
        {
            try
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error", ex);
            }
        }
    }
}
