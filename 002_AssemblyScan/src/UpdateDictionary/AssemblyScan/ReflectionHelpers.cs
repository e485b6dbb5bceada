/*
 * Opens assemblies with Cecil and lets the runtime resolve assemblies it cannot find. Both search
 * a shared list of directories that is exposed through DefaultSearchPaths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using Mono.Cecil;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    public static class ReflectionHelpers
    {
        public static TypeDefinition FindDefForSystemType(Type type)
        {
            AssemblyDefinition ad = OpenAssembly(type.Assembly.Location);
            foreach (TypeDefinition td in ad.MainModule.Types)
            {
                // Only top-level types in the main module are scanned, so a nested type is not
                // found and ends in the ArgumentException below.
                if (td.Name == type.Name && td.Namespace == type.Namespace)
                    return td;
            }
            throw new ArgumentException("Type " + type.Name + " not found");
        }

        private static List<string> _defaultSearchPaths = new List<string>();
        public static Collection<string> DefaultSearchPaths
        {
            // The Collection wraps the same list instead of copying it, so adding to the returned
            // collection adds a search path.
            get { return new Collection<string>(_defaultSearchPaths); }
        }

        public static void InitializeReflectionResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName asmToFind = new AssemblyName(args.Name);

            foreach (string searchPath in _defaultSearchPaths)
            {
                // Only the simple name is used: a request naming Foo, at any version, checks
                // Foo.dll in each path in order and loads the first one that exists. Returning
                // null lets the load fail.
                string pathToDotDll = Path.Combine(searchPath, asmToFind.Name + ".dll");
                if (File.Exists(pathToDotDll))
                {
                    return Assembly.LoadFrom(pathToDotDll);
                }
            }

            return null;
        }

        public static AssemblyDefinition OpenAssembly(string file)
        {
            AssemblyDefinition ad = AssemblyDefinition.ReadAssembly(file, new ReaderParameters { AssemblyResolver = new DefaultAssemblyResolver() });

            ((BaseAssemblyResolver)ad.MainModule.AssemblyResolver).AddSearchDirectory(System.IO.Path.GetDirectoryName(file));

            foreach (string searchPath in _defaultSearchPaths)
                ((BaseAssemblyResolver)ad.MainModule.AssemblyResolver).AddSearchDirectory(searchPath);

            return ad;
        }
    }
}
