/*
 * Lists the UI languages the app can offer and switches the current thread to one of them.
 * GetAvailableCultures starts with the invariant culture. It then adds each folder beside the
 * resource assembly whose name is a known culture, which holds that assembly's satellite
 * .resources.dll and gets a resource set back from Strings.ResourceManager.
 * LanguageManager.SetLanguage applies a chosen culture name to the thread and to the Strings
 * class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using API_Inspector.Properties;

namespace API_Inspector
{
    public static class LanguageDiscovery
    {
        public static IReadOnlyList<CultureInfo> GetAvailableCultures()
        {
            // Satellite assemblies are looked up next to the assembly that holds the resources.
            var assembly = typeof(Strings).Assembly;
            var assemblyDirectory = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
            // For an assembly named A this is A.resources.dll, the name satellite assemblies carry
            // inside each culture folder.
            var resourcesDllName = $"{assembly.GetName().Name}.resources.dll";

            var cultures = new List<CultureInfo> { CultureInfo.InvariantCulture };

            foreach (var cultureDir in Directory.GetDirectories(assemblyDirectory))
            {
                var cultureName = Path.GetFileName(cultureDir);
                CultureInfo culture;
                try
                {
                    // Folders whose names are not cultures make this throw, so they are skipped
                    // instead of ending the scan.
                    culture = CultureInfo.GetCultureInfo(cultureName);
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }

                // Check if the resources DLL exists for this language.
                if (File.Exists(Path.Combine(cultureDir, resourcesDllName)))
                {
                    // and that the ResourceManager can load a resource set for it.
                    if (Strings.ResourceManager.GetResourceSet(culture, createIfNotExists: true, tryParents: false) != null)
                    {
                        cultures.Add(culture);
                    }
                }
            }

            // DistinctBy keeps the first occurrence of each name, so the invariant culture stays
            // first in the list.
            var distinctCultures = cultures.DistinctBy(c => c.Name).ToList();
            if (distinctCultures.Count == 0) 
            {
                distinctCultures.Add(CultureInfo.InvariantCulture);
            }
            return distinctCultures;
        }

        public static class LanguageManager
        {
            /// <summary>
            /// An unknown name makes the CultureInfo constructor throw. CurrentCulture drives
            /// formatting and CurrentUICulture drives resource lookup on this thread only. Setting
            /// Strings.Culture makes the resource properties use this culture on any thread.
            /// </summary>
            public static void SetLanguage(string cultureName)
            {
                var culture = new CultureInfo(cultureName);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                Strings.Culture = culture;
            }
        }
    }
}
