/*
 * Loads plugin-wide settings once, in the static constructor, from "Plugin-Config.ini" in the
 * assembly's folder, and exposes them through static fields and properties. The constructor reads
 * the INI file first and falls back to an empty one. It then builds a throwaway interpolator with
 * a NullLogger, so that variable substitution already works while the logger is being configured
 * from the "Logging.Common" section. Finally it rebuilds both interpolators around that logger.
 * BoxLanguageDirection wraps another language direction and forwards each member to it unchanged;
 * its methods are virtual so a subclass can intercept single calls.
 */
using Sdl.LanguagePlatform.TranslationMemoryApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace StudioPlugin.TranslationProvider.Common
{
    public class AppConfig
    {
        /// <summary>
        /// Never null once the static constructor has run: it is either the loaded file or an empty
        /// IniFile.
        /// </summary>
        public static readonly IniFile COMMON_INI_FILE;
        /// <summary>
        /// A FileLogger only when "Logging.Common" has entries and the logger could be built; in
        /// every other case a NullLogger.
        /// </summary>
        public static readonly ILogger commonLogger;
        /// <summary>
        /// commonInterpolation is assigned twice in the static constructor, which a static readonly
        /// field allows. The first instance exists only for use during logger setup.
        /// dialogsInterpolation additionally receives the "DialogAlternatives" section.
        /// </summary>
        public static readonly TradosVarInterpolation commonInterpolation, dialogsInterpolation;
        /// <summary>
        /// Turns the assembly's CodeBase URI into a file path and returns its folder.
        /// UnescapeDataString is needed because the URI form encodes characters such as spaces as
        /// %20, which would otherwise stay in the path.
        /// </summary>
        public static string Install_Dir
        {
            get
            {
                string codeBase = Assembly.GetAssembly(typeof(AppConfig)).CodeBase;
                System.UriBuilder uri = new System.UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
        /// <summary>
        /// Returns null when "Version.Label" is absent or blank. Otherwise every Display entry and
        /// the four parts of the assembly version are made available to the label template.
        /// </summary>
        public static string VersionLabel
        {
            get
            {
                string vlabel = COMMON_INI_FILE["Display"]["Version.Label"];

                if (vlabel == null) return null;
                if (vlabel.Trim().Length == 0) return null;
                CiTable<string> values = new CiTable<string>();
                // Each Display key gets a "Display." prefix, so the template refers to it as
                // Display.PluginShortName, for example.
                foreach (var item in COMMON_INI_FILE["Display"])
                    values["Display." + item.Key] = item.Value;
                string[] version = Assembly.GetAssembly(typeof(AppConfig)).GetName().Version.ToString().Split('.');
                values["Version.Target"] = version[0];
                values["Version.Major"] = version[1];
                values["Version.Date"] = version[2];
                values["Version.Time"] = version[3];
                return commonInterpolation.Vars_Interpolation(vlabel, values);
            }
        }
        /// <summary>
        /// The order of steps matters: the INI must exist before logging is configured, and the
        /// logger must exist before the final interpolators are built.
        /// </summary>
        static AppConfig()
        {
            string fileName;
            // If Install_Dir or reading the file throws, every later lookup runs against an empty
            // configuration, and logging ends up as NullLogger.
            try
            {
                COMMON_INI_FILE = new IniFile(Path.Combine(Install_Dir, "Plugin-Config.ini"));
            }
            catch
            {
                COMMON_INI_FILE = new IniFile();
            }
            // commonLogger is not built yet, but the file name and start message below may need
            // interpolation; this temporary instance logs nowhere.
            commonInterpolation = new TradosVarInterpolation(new NullLogger(), null);

            CiTable<string> logConfig = COMMON_INI_FILE["Logging.Common"];
            // Logging is enabled only when the section exists and has at least one entry.
            if (logConfig != null && logConfig.Count > 0)
            {
                // The name is resolved in this order: FileName, then PluginShortName + ".log",
                // then "database.log".
                fileName = logConfig["FileName"];
                if (fileName == null) {
                    fileName = COMMON_INI_FILE["Display"]["PluginShortName"];
                    if (fileName != null) fileName += ".log";
                }
                if (fileName == null) fileName = "database.log";
                // Only names containing "$" are interpolated. The table is empty, so only
                // variables the interpolator resolves by itself can be replaced.
                if(fileName.Contains("$")) fileName = commonInterpolation.Vars_Interpolation(fileName,new CiTable<string>());
                // Anything that does not start with a drive letter and a backslash counts as
                // relative to the install folder: "logs\p.log" becomes Install_Dir\logs\p.log,
                // while "D:\p.log" stays as it is.
                if (!Regex.IsMatch(fileName, @"^[A-Z]:\\", RegexOptions.IgnoreCase))
                    fileName = Path.Combine(Install_Dir, fileName);
                HashSet<string> conditions = new HashSet<string>();
                // The empty string is always a condition; it is the condition passed by the
                // log("", ...) calls in these files.
                conditions.Add("");
                if (logConfig["conditions"] != null && logConfig["conditions"].Length > 0)
                {
                    foreach (string cond in logConfig["conditions"].Split(','))
                        conditions.Add(cond);
                }
                // A missing or non-numeric "ignored" value makes short.Parse throw, which leaves
                // the value at 0.
                short ignored = 0;
                try
                {
                    ignored = short.Parse(logConfig["ignored"]);
                }
                catch { }
                try
                {
                    // Any failure while creating the logger or writing the start message falls
                    // back to NullLogger, so the plugin still loads.
                    commonLogger = new FileLogger(fileName, logConfig["Format"], "COMMON", conditions, logConfig["append"],
                        "true".Equals(logConfig["Asynchronous"]), ignored);
                    if (logConfig["start.info"] != null)
                        commonLogger.log("start", commonInterpolation.Vars_Interpolation(logConfig["start.info"],new CiTable<string>()));
                }
                catch
                {
                    commonLogger = new NullLogger();
                }
            }
            else
                commonLogger = new NullLogger();
            // Rebuilt so that later interpolation reports through the configured logger instead of
            // the temporary NullLogger.
            commonInterpolation = new TradosVarInterpolation(commonLogger, null);
            dialogsInterpolation = new TradosVarInterpolation(commonLogger, COMMON_INI_FILE["DialogAlternatives"]);
            dialogsInterpolation.Simplify("Definition\\.");
        }
        public static CiTable<string> AUTOSUGGEST_PROVIDER_CONFIG
        {
            get
            {
                return COMMON_INI_FILE["AutoSuggest.Provider"];
            }
        }
    }
    /// <summary>
    /// Every member delegates to Boxed. The languages and provider are not virtual, so they always
    /// come from the wrapped object.
    /// </summary>
    class BoxLanguageDirection : ITranslationProviderLanguageDirection
    {
        /// <summary>
        /// The wrapped direction. It is fixed at construction and receives every call, including
        /// the mask arrays, unchanged.
        /// </summary>
        public readonly ITranslationProviderLanguageDirection Boxed;
        public BoxLanguageDirection(ITranslationProviderLanguageDirection boxed)
        {
            Boxed = boxed;
        }

        public virtual bool CanReverseLanguageDirection
        {
            get { return Boxed.CanReverseLanguageDirection; }
        }

        public System.Globalization.CultureInfo SourceLanguage
        {
            get { return Boxed.SourceLanguage; }
        }

        public System.Globalization.CultureInfo TargetLanguage
        {
            get { return Boxed.TargetLanguage; }
        }

        public ITranslationProvider TranslationProvider
        {
            get { return Boxed.TranslationProvider; }
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult[] AddOrUpdateTranslationUnits(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits, int[] previousTranslationHashes, Sdl.LanguagePlatform.TranslationMemory.ImportSettings settings)
        {
            return Boxed.AddOrUpdateTranslationUnits(translationUnits, previousTranslationHashes, settings);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult[] AddOrUpdateTranslationUnitsMasked(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits, int[] previousTranslationHashes, Sdl.LanguagePlatform.TranslationMemory.ImportSettings settings, bool[] mask)
        {
            return Boxed.AddOrUpdateTranslationUnitsMasked(translationUnits, previousTranslationHashes, settings, mask);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult AddTranslationUnit(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit translationUnit, Sdl.LanguagePlatform.TranslationMemory.ImportSettings settings)
        {
            return Boxed.AddTranslationUnit(translationUnit, settings);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult[] AddTranslationUnits(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits, Sdl.LanguagePlatform.TranslationMemory.ImportSettings settings)
        {
            return Boxed.AddTranslationUnits(translationUnits, settings);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult[] AddTranslationUnitsMasked(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits, Sdl.LanguagePlatform.TranslationMemory.ImportSettings settings, bool[] mask)
        {
            return Boxed.AddTranslationUnitsMasked(translationUnits, settings, mask);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults SearchSegment(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.Core.Segment segment)
        {
            return Boxed.SearchSegment(settings, segment);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults[] SearchSegments(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments)
        {
            return Boxed.SearchSegments(settings, segments);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults[] SearchSegmentsMasked(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments, bool[] mask)
        {
            return Boxed.SearchSegmentsMasked(settings, segments, mask);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults SearchText(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, string segment)
        {
            return Boxed.SearchText(settings, segment);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults SearchTranslationUnit(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.TranslationMemory.TranslationUnit translationUnit)
        {
            return Boxed.SearchTranslationUnit(settings, translationUnit);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults[] SearchTranslationUnits(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits)
        {
            return Boxed.SearchTranslationUnits(settings, translationUnits);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.SearchResults[] SearchTranslationUnitsMasked(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits, bool[] mask)
        {
            return Boxed.SearchTranslationUnitsMasked(settings, translationUnits, mask);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult UpdateTranslationUnit(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit translationUnit)
        {
            return Boxed.UpdateTranslationUnit(translationUnit);
        }

        public virtual Sdl.LanguagePlatform.TranslationMemory.ImportResult[] UpdateTranslationUnits(Sdl.LanguagePlatform.TranslationMemory.TranslationUnit[] translationUnits)
        {
            return Boxed.UpdateTranslationUnits(translationUnits);
        }
    }
}
