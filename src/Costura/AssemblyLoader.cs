/*
 * Resolves assemblies the runtime cannot find by serving them from compressed resources embedded
 * in the executing assembly. Attach subscribes OnAssemblyResolve to the current AppDomain's
 * AssemblyResolve event, and that handler forwards the requested display name to ResolveAssembly.
 * ResolveAssembly first returns an already loaded assembly with the same simple name and culture.
 * Failing that, it looks up the lower-cased name in the static tables filled by the static
 * constructor, then inflates and loads the assembly and any matching symbol resource from bytes.
 * Names that cannot be resolved are remembered in a shared cache, so later requests return null
 * without searching again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Holds the display names that could not be resolved. Keys are the full requested strings
        /// compared by the default ordinal comparer, so a differently cased request for the same
        /// assembly is searched again.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lower-cased simple name, optionally prefixed with a culture name and a dot, to
        /// the manifest resource that holds the assembly image.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same keys as assemblyNames, but points to symbol resources. A key may be
        /// missing here while present there.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

[System.Security.SecuritySafeCritical]
static AssemblyLoader()
{
// Only names added here can be served from resources. The last entry has no symbol resource, so
// that assembly is loaded without symbols.
assemblyNames.Add("norrilin.devicemanagement", "costura.norrilin.devicemanagement.dll.zip");
symbolNames.Add("norrilin.devicemanagement", "costura.norrilin.devicemanagement.pdb.zip");
assemblyNames.Add("norrilin.utilities", "costura.norrilin.utilities.dll.zip");
symbolNames.Add("norrilin.utilities", "costura.norrilin.utilities.pdb.zip");
assemblyNames.Add("system.collections.immutable", "costura.system.collections.immutable.dll.zip");
}

        static string CultureToString(CultureInfo culture)
        {
            // Null maps to the empty string, which is also the invariant culture's Name, so a
            // culture-neutral request matches an assembly that has no culture.
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            // Version and public key token are ignored, so the first loaded assembly with an equal
            // simple name and culture wins, whatever its version.
            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            // Read returns 0 only at end of stream, so the loop copies everything in buffer-sized
            // chunks, and the last chunk may be shorter.
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            // Names ending in .zip hold raw Deflate data, which is inflated fully into memory. Any
            // other name returns the resource stream itself, or null if no such resource exists.
            if (fullname.EndsWith(".zip"))
            {
                using (var input = thisAssembly.GetManifestResourceStream(fullname))
                using (var decompressStream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    var output = new MemoryStream();
                    CopyTo(decompressStream, output);
                    // Copying leaves the position at the end, and ReadStream reads from the
                    // current position, so the stream must be rewound first. The returned
                    // MemoryStream outlives the disposed input streams and belongs to the caller.
                    output.Position = 0;
                    return output;
                }
            }
            return thisAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A missing key yields null, which ReadFromEmbeddedResources treats as the assembly
            // not being embedded.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from Length, so the stream must report its length, as the
            // MemoryStream produced by inflation does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the key the tables use. For example, a request for Foo with culture de
            // becomes de.foo, while a culture-neutral Foo becomes foo.
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, name);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            using (var symbolsStream = LoadStream(symbolNames, name))
            {
                // Symbols are optional; when a symbol resource exists, its bytes are passed to
                // Assembly.Load along with the image.
                if (symbolsStream != null)
                {
                    var symbolsData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolsData);
                }
                return Assembly.Load(assemblyData);
            }
        }

[System.Security.SecuritySafeCritical]
public static Assembly ResolveAssembly(string assemblyName)
{
// A cached failure returns before the name is parsed or loaded assemblies are scanned.
if (nullCache.ContainsKey(assemblyName)) return null;
var requestedAssemblyName = new AssemblyName(assemblyName);
var assembly = ReadExistingAssembly(requestedAssemblyName);
if (assembly != null)
return assembly;
assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
if (assembly == null)
{
// The failure is cached before the fallback load, so if Assembly.Load raises the resolve event
// again for the same name, this method returns null at once instead of recursing. Because the test
// uses equality, the fallback runs only when Retargetable is the sole flag set.
nullCache.Add(assemblyName, true);
if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
assembly = Assembly.Load(requestedAssemblyName);
}
return assembly;
}


static ResolveEventHandler resolveHandler;
[System.Security.SecurityCritical]
public static void Attach() {
AppDomain currentDomain = AppDomain.CurrentDomain;
// The delegate is created once and reused for each subscription.
if(AssemblyLoader.resolveHandler == null) {
AssemblyLoader.resolveHandler = new ResolveEventHandler(AssemblyLoader.OnAssemblyResolve);
}
currentDomain.AssemblyResolve += AssemblyLoader.resolveHandler;
}

[System.Security.SecuritySafeCritical]
private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs e) {
return AssemblyLoader.ResolveAssembly(e.Name);
}
    }
}
