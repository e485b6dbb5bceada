/*
 * Command-line entry point that scans its inputs for translatable strings and merges them into
 * translation dictionary (.ts) files. The arguments are a language directory, a dictionary base
 * name, then any mix of directories (scanned for C++ sources), MoreTranslatables files and
 * assemblies, with wildcards allowed in file names. All finds go into one FindDictStrings
 * collector. Afterwards, every basename.ts below the language directory is updated from it, or
 * en-us and mu-mo dictionaries are created when none exist.
 */
using Melviren.UpdateDictionary.AssemblyScan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Melviren.UpdateDictionary
{
    static class Program
    {
        static void ShowHelp()
        {
            Console.WriteLine("UpdateDictionary <Language-dir> <dict-basename> <dll-file>...");
        }

        /// <summary>
        /// Exit codes: 0 on success, 1 when any assembly scan reports failure, and 2 for usage
        /// errors or an unhandled exception.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // "help", "-help", "--help" and "?help" all match, because leading dashes and
                // question marks are trimmed.
                if (args.Length == 0 || args[0].ToLower().TrimStart('-', '?') == "help")
                {
                    ShowHelp();
                    return 0;
                }

                string languageDir = args[0];
                if (!Directory.Exists(languageDir))
                {
                    Console.WriteLine("Language directory {0} is not a directory.", languageDir);
                    ShowHelp();
                    return 2;
                }

                if (args.Length < 2)
                {
                    ShowHelp();
                    return 2;
                }

                string basename = args[1];

                FindDictStrings dictBuilder = new FindDictStrings();
                ScanAssembly assemblyScanner = new ScanAssembly(dictBuilder);
                ScanCppSource csourceScanner = new ScanCppSource(dictBuilder);

                // Cleared by a failing assembly scan; the remaining inputs are still scanned and
                // the dictionaries still updated.
                bool returnStatus = true;

                // Runs before any assembly is scanned, so the resolver already knows the extra
                // search paths.
                AddResolveSearchPaths();

                // Allow wildcards.
                foreach (string path in expandWildcards(args))
                {
                    // The checks run in this order, so a file whose path contains
                    // MoreTranslatables is never treated as an assembly, and a file that is
                    // neither is skipped.
                    if (Directory.Exists(path))
                    {
                        Console.WriteLine("Searching for C++ files in {0} ...", path);
                        csourceScanner.ScanDirectory(path);
                    }
                    else if (path.Contains("MoreTranslatables"))
                    {
                        new MoreTranslatables(dictBuilder).ReadFrom(path);
                    }
                    else if (ValidateAssemblyImage(path))
                    {
                        Console.WriteLine("Scanning assembly {0} ...", path);
                        if (!assemblyScanner.Scan(path))
                        {
                            returnStatus = false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Skipping assembly {0} (WAS UNMANAGED CODE)...", path);
                    }
                }

                // Dictionaries are written only after all inputs are scanned, so each file
                // receives the full set of entries.
                List<string> dictFiles = new List<string>(FindDictFiles(languageDir, basename));
                if (dictFiles.Count > 0)
                {
                    foreach (string file in dictFiles)
                    {
                        UpdateDictFile(file, dictBuilder);
                    }
                }
                else
                {
                    Console.WriteLine("No existing dictionaries found, creating defaults");
                    CreateEmptyDictionary(languageDir, basename, dictBuilder, "en-us");
                    CreateEmptyDictionary(languageDir, basename, dictBuilder, "mu-mo");
                }

                return returnStatus ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                // Walks the exception and each inner exception, printing its type, message and
                // stack trace.
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    Console.WriteLine();
                    Console.WriteLine("--- {0}: {1}", inner.GetType().ToString(), inner.Message);
                    Console.WriteLine(inner.StackTrace);
                }

                return 2;
            }
        }

        /// <summary>
        /// The root comes from AWP_ROOT followed by the version digits, for example AWP_ROOT140 for
        /// file version 14.0; a non-empty AWP_ROOTDV_DEV overrides it. Without a root, no paths are
        /// added.
        /// </summary>
        static void AddResolveSearchPaths()
        {
            // Allow override to AWP_ROOT using environment variables.
            string root = Environment.GetEnvironmentVariable("AWP_ROOT" + getRunningVersion());
            if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWP_ROOTDV_DEV")))
            {
                root = Environment.GetEnvironmentVariable("AWP_ROOTDV_DEV");
            }

            if (!String.IsNullOrEmpty(root))
            {
                // On 64-bit Linux, for example, these become root/aisol/bin/linx64 and
                // root/Framework/bin/Linux64.
                string aisol = Path.Combine(root, Path.Combine("aisol", Path.Combine("bin", getMelmedexPlatformName())));
                string fw = Path.Combine(root, Path.Combine("Framework", Path.Combine("bin", getRunningOSName())));

                // Do this again because we now have more specific defaults.
                ReflectionHelpers.InitializeReflectionResolver();
                ReflectionHelpers.DefaultSearchPaths.Add(aisol);
                ReflectionHelpers.DefaultSearchPaths.Add(fw);

                AddAddinSearchPaths(root);
            }
        }

        /// <summary>
        /// Adds root/Addins/&lt;add-in&gt;/bin/&lt;OS name&gt; for each add-in folder that has such
        /// a bin directory.
        /// </summary>
        static void AddAddinSearchPaths(string root)
        {
            string addinsRoot = Path.Combine(root, "Addins");
            if (Directory.Exists(addinsRoot))
            {
                foreach (string addinDir in Directory.GetDirectories(addinsRoot))
                {
                    string binDir = Path.Combine(addinDir, Path.Combine("bin", getRunningOSName()));
                    if (Directory.Exists(binDir))
                    {
                        ReflectionHelpers.DefaultSearchPaths.Add(binDir);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for a PE image whose CLI header entry has both a nonzero address and a
        /// nonzero size. Unreadable, too short or non-PE files reach the catch and give false. The
        /// 4-byte value at 0x3c locates the PE signature, and the optional header magic tells PE32
        /// from PE32+.
        /// </summary>
        public static Boolean ValidateAssemblyImage(string File)
        {
            Stream fs = null;
            try
            {
                FileInfo fi = new FileInfo(File);

                Boolean isManaged = true;
                Boolean fIs32Bit = true;
                UInt16 Magic;
                UInt32 PEHeader;
                UInt32 AddrCliHeader = 0;
                string FileName = fi.FullName;

                fs = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);

                fs.Position = 0x3c;
                PEHeader = br.ReadUInt32();
                PEHeader = PEHeader + 0x04;              // Skip 4 byte PE header

                fs.Position = PEHeader;
                fs.Position = fs.Position + 0x14;        // Skip standard fields in header

                Magic = br.ReadUInt16();
                // 0x10B marks a PE32 optional header and 0x20B a PE32+ one; any other value
                // returns false.
                if (Magic != 0x10B) { fIs32Bit = false; }
                if (!fIs32Bit && Magic != 0x20B) { return false; }

                if (fIs32Bit)
                {
                    // From just past the magic, these offsets reach the data directory table,
                    // which starts 16 bytes later in PE32+ than in PE32.
                    fs.Position = fs.Position + 0x5E;    // Go to 32 bit CliHeader address
                }
                else
                {
                    fs.Position = fs.Position + 0x6E;    // Go to 64 bit CliHeader address
                }
                // Skips 14 directory entries of 8 bytes each, reaching the entry for the CLI
                // header.
                fs.Position = fs.Position + 0x70;        // Skip import directory & RVA fields
                AddrCliHeader = br.ReadUInt32();         // Read the CliHeader address
                if (AddrCliHeader == 0)
                {
                    isManaged = false;
                }

                // Reads the size field of the same entry; a zero size also counts as unmanaged.
                if (br.ReadUInt32() == 0)
                {
                    isManaged = false;
                }
                return isManaged;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }


        static List<string> expandWildcards(string[] args)
        {
            List<string> result = new List<string>();
            for (int i = 2; i < args.Length; ++i)
            {
                if (args[i].Contains("*"))
                {
                    string dir = Path.GetDirectoryName(args[i]);
                    if (String.IsNullOrEmpty(dir)) { dir = "."; }
                    result.AddRange(Directory.GetFiles(dir, Path.GetFileName(args[i])));
                }
                else
                {
                    result.Add(args[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds languageDir/&lt;language&gt;/&lt;basename&gt;.ts. Because that file does not
        /// exist yet, UpdateDictFile starts from an empty dictionary.
        /// </summary>
        static void CreateEmptyDictionary(string languageDir, string basename, FindDictStrings finder, string language)
        {
            string dir = languageDir + string.Format("/{0}", language);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(languageDir + "/" + language);
            }
            UpdateDictFile(dir + "/" + basename + ".ts", finder);
        }

        /// <summary>
        /// Searches all subdirectories, so each language folder can hold its own basename.ts.
        /// </summary>
        static IEnumerable<string> FindDictFiles(string languageDir, string basename)
        {
            return Directory.GetFiles(languageDir, basename + ".ts", SearchOption.AllDirectories);
        }

        enum AutoTranslation { NoAutoTranslation, DuplicateSource, MotorheadTranslation }

        /// <summary>
        /// Loads the existing dictionary if present, fills missing translations according to the
        /// language mode, merges all collected entries through DictUpdateManager, then rewrites the
        /// file in full. The language is the name of the file's parent folder: Lang/en-us/app.ts
        /// gives en-us, which copies each source as its translation; mu-mo uses Motorhead.Format;
        /// any other language leaves translations empty.
        /// </summary>
        static void UpdateDictFile(string dictFile, FindDictStrings finder)
        {
            Dictionary dict = new Dictionary();
            if (File.Exists(dictFile))
            {
                Console.WriteLine("Reading dictionary {0} ...", dictFile);
                using (TextReader reader = new StreamReader(dictFile))
                {
                    dict.Read(reader);
                }
            }
            else
            {
                Console.WriteLine("Creating dictionary {0}", dictFile);
                dict = new Dictionary();
            }
            string baseLanguage = Path.GetFileName(Path.GetDirectoryName(dictFile));
            AutoTranslation translationMode;
            if (baseLanguage == "en-us")
            {
                translationMode = AutoTranslation.DuplicateSource;
            }
            else if (baseLanguage == "mu-mo")
            {
                translationMode = AutoTranslation.MotorheadTranslation;
            }
            else 
            {
                translationMode = AutoTranslation.NoAutoTranslation;
            }
            Console.WriteLine("Updating dictionary ({0}):", translationMode.ToString());

            DictUpdateManager updater = new DictUpdateManager(dict);

            foreach (Entry entry in finder)
            {
                DictEntry entryToAdd = new DictEntry(entry);
                // Only entries with no translation are filled, so a translation already on the
                // entry is kept.
                if (String.IsNullOrEmpty(entryToAdd.Translation))
                {
                    switch(translationMode)
                    {
                        case AutoTranslation.NoAutoTranslation:
                            break;
                        case AutoTranslation.DuplicateSource:
                            entryToAdd.Translation = entryToAdd.Source;
                            break;
                        case AutoTranslation.MotorheadTranslation:
                            entryToAdd.Translation = Motorhead.Format(entryToAdd.Source);
                            break;
                    }
                }
                updater.AddString(entryToAdd);
            }

            updater.ApplyChanges();

            Console.WriteLine("Writing {0} messages to {1}", dict.Count, dictFile);
            using (TextWriter writer = new StreamWriter(dictFile))
            {
                dict.WriteTo(writer);
            }
        }

        /// <summary>
        /// Joins the major and minor parts of this assembly's file version: 14.0.2 gives "140" and
        /// 1.12 gives "112". Falls back to "140" when the attribute is missing.
        /// </summary>
        static string getRunningVersion() 
        {
            Version currentVersion = null;
            // Default: if we can't find a better version, choose the C layer version.
            string versionDir = "140";

            object[] customAttrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (customAttrs.Length > 0)
            {
                currentVersion = 
                    new Version((customAttrs[0] as AssemblyFileVersionAttribute).Version);
            }

            if (currentVersion != null)
            {
                versionDir = currentVersion.Major.ToString() + currentVersion.Minor.ToString();
            }

            return versionDir;
        }

        /// <summary>
        /// Pointer size picks 32 or 64 and the platform picks Linux or Win, giving for example
        /// Win64; any other pointer size throws.
        /// </summary>
        static string getRunningOSName()
        {
            string bitness;
            switch (IntPtr.Size)
            {
                case 4:
                    bitness = "32";
                    break;
                case 8:
                    bitness = "64";
                    break;
                default:
                    throw new InvalidOperationException("Pointer size should be 4 or 8: got " + IntPtr.Size.ToString());
            }

            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return "Linux" + bitness;
            }
            else
            {
                return "Win" + bitness;
            }
        }

        /// <summary>
        /// Uses the same platform and pointer-size checks as getRunningOSName, but returns the
        /// folder names used under aisol/bin: linx64, linia32, winx64 or intel.
        /// </summary>
        static string getMelmedexPlatformName()
        {
            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (IntPtr.Size == 8)
                {
                    return "linx64";
                }
                else
                {
                    return "linia32";
                }
            }
            else
            {
                if (IntPtr.Size == 8)
                {
                    return "winx64";
                }
                else
                {
                    return "intel";
                }
            }
            
        }
    }
}
