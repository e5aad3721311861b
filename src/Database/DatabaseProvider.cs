using System;
using System.Linq;
using Sdl.Desktop.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;

using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database
{
  /// <summary>
  /// Presentation of a remote database instance as Translation Provider or Terminology Provider for SDL Trados Studio.
  /// </summary>
  public abstract class DatabaseProvider
  {
    public DatabaseTranslationOptions Options { get; set; }

    private ILogger _logger = null;
    public ILogger logger {
        get {
            if (_logger == null) {
                try {
                    _logger = config.getLogger(Options, "MERGE");
                }
                catch {
                    // Returns a fresh NullLogger without caching it, so the next access tries
                    // getLogger again.
                    return new NullLogger();
                }
            }
            return _logger;
        }
        internal set {
            // The old logger records where later logs go, but only when the target actually
            // changes.
            if (_logger != null) if (!_logger.ToString().Equals(value.ToString())) _logger.log("", "Next logs into " + value);
            _logger = value;
        }
    }

    private DatabaseInstanceConfig _config = null;
    internal DatabaseInstanceConfig config {
        get {
            if (_config == null) _config = new DatabaseInstanceConfig();
            return _config;
        }
        set {
            _config = value;
        }
    }

    public void validate(bool readStructure)
    {
      Options.validate(this, readStructure);
    }

    public CiTable<object> meta = new CiTable<object>();

    protected DatabaseProvider(DatabaseTranslationOptions opt)
    {
      // Options must be set before the logger is touched, because the lazy getter passes Options
      // to getLogger.
      Options = opt;
      logger.log("start", "Creating translation provider for " + opt.LongName);
    }

    /// <summary>
    /// Connection URI.
    /// </summary>
    public Uri Uri { get { return Options.Uri; } }

    /// <summary>
    /// Friendly provider name ('Docker at http://locahost:8090/org/foo').
    /// </summary>
    public string Name { get { return DatabaseProviderWinFormsUI.BuildInstanceName(Options.Uri, false); } }

    /// <summary>
    /// Whether the provider instance is read-only.
    /// </summary>
    public bool IsReadOnly
    {
      get {
        try {
          // Without a ProjectsController there is nothing to compare against, so the provider is
          // treated as writable.
          if (((SdlTradosStudioApplication)ApplicationHost<SdlTradosStudioApplication>.Application).GetController<ProjectsController>() == null) return false;
          AppConfig.commonLogger.log("dynamicform", "IsReadOnly: Comparing " + Uri + " with dynamic forms");
          // get parameters from Uri
          DynamicRecognition dr = RecognizerExpression.recognize(Uri);
          // if string is recognized as dynamic, answer the read-only param
          if (dr.ReadOnly != null) return (bool)dr.ReadOnly;
          // then check values in fields readOnlyIf
          if (dr.ConfigReference != null) {
            DialogConfigDynamicInstance config = dr.ConfigReference as DialogConfigDynamicInstance;
            // identified as a given type of server, check fields defined as readOnlyIf
            AppConfig.commonLogger.log("dynamicform", "Provider recognized as " + config.Name);
            // check each one of them, to see if the server value is different from the one in Trados
            if (config.NonDefaultReadOnly == null) return false;
            if (config.NonDefaultReadOnly.Length == 0) return false;
            AppConfig.commonLogger.log("dynamicform", "Check for non-default values: " + string.Join(",", config.NonDefaultReadOnly));
            foreach (string fieldName in config.NonDefaultReadOnly) {
              string fieldValue = dr.Values[fieldName];
              // Defaults are interpolated against the values recognized from the Uri, so one
              // field's default can depend on another field.
              string fieldDefault = VarInterpolation.Vars_Interpolation(config.fieldByName(fieldName).DefaultExpr, dr.Values, dr.Values, AppConfig.commonLogger, null);
              // A default that interpolates to null or blank cannot be checked, so that field
              // never forces read-only.
              if (fieldDefault == null || fieldDefault.Trim().Length == 0) {
                AppConfig.commonLogger.log("dynamicform-detail", "Field " + fieldName + " : could not check default value with current project");
                continue;
              }
              AppConfig.commonLogger.log("dynamicform-detail", "Field " + fieldName + " : compare '" + fieldValue + "' with '" + fieldDefault + "'");
              // The first field whose value differs from its interpolated default makes the
              // provider read-only. The comparison is invariant-culture and case-sensitive.
              if (fieldValue.Equals(fieldDefault, StringComparison.InvariantCulture) == false) {
                AppConfig.commonLogger.log("dynamicform", "Difference seen (" + fieldName + " = '" + fieldValue + "', expected '" + fieldDefault + "'), read-only is true");
                dr.ReadOnly = true;
                return (bool)dr.ReadOnly;
              }
            }
            // All checked fields matched their defaults. The getter still ends by returning false.
            dr.ReadOnly = false;
          }
        }
        catch {
          // Any failure during recognition or comparison leaves the provider writable.
          return false;
        }
        return false;
      }
    }
  }
}
