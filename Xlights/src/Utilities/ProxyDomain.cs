using System;
using System.Reflection;

namespace Xlights.Utilities
{
    class ProxyDomain : MarshalByRefObject
    {
        //This runs in the child app domain
        public Assembly GetAssembly(string AssemblyPath)
        {
            try
            {
                return Assembly.LoadFrom(AssemblyPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error", ex);
            }
        }
    }
}
