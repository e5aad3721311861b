/*
 * Maps URI schemes to constructors registered by each subtype, builds options and providers from
 * them by reflection, and caches one provider per URI string. BuildOptions is the shared entry
 * point: when a scheme is unknown it registers the direct and REST subtypes and retries, and both
 * SupportsTranslationProviderUri and BuildProvider depend on it. CreateTranslationProvider checks
 * the URI, reuses or builds the provider, then fills its user id and password from the credential
 * store.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.Core;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.Database.Rest;

namespace StudioPlugin.TranslationProvider.Database
{
  /// <summary>
  /// Postgres translation provider living within Trados. Loaded by the plugin, and listed at runtime in options.
  /// </summary>
  [TranslationProviderFactory(Id = "DatabaseTranslationProviderFactory", Name = "DatabaseTranslationProviderFactory", Description = "Searches in Postgresql database.")]
  public class DatabaseTranslationProviderFactory : ITranslationProviderFactory
  {
    /// <summary>
    /// Lookups lower-case the URI scheme, so only lower-case keys registered here can ever match.
    /// </summary>
    private static readonly Dictionary<string, ConstructorInfo> OPTIONS = new Dictionary<string, ConstructorInfo>();
    private static readonly Dictionary<string, ConstructorInfo> PROVIDER = new Dictionary<string, ConstructorInfo>();

    // Provider instances.
    private static Dictionary<string, DatabaseTranslationProvider> providers = new Dictionary<string, DatabaseTranslationProvider>();

    /// <summary>
    /// The options type needs a constructor taking a Uri and the provider type one taking that
    /// options type. Every compatible scheme name overwrites any earlier entry in both tables.
    /// </summary>
    public static void RegisterSubtype(string name, Type optionsType, Type providerType) {
      ConstructorInfo optionsConstructor = optionsType.GetConstructor(new Type[] { typeof(Uri) });
      ConstructorInfo providerConstructor = providerType.GetConstructor(new Type[] { optionsType });
      foreach (string one in DatabaseProviderConfig.Compatibilities("protocol.Schemes." + name)) {
        OPTIONS[one] = optionsConstructor;
        PROVIDER[one] = providerConstructor;
        AppConfig.commonLogger.log("providerTypes", "Registered subtype " + providerType.Name + " for " + one);
      }
    }

    private static DatabaseTranslationProvider BuildProvider(Uri uri)
    {
      DatabaseTranslationOptions options = BuildOptions(uri); // registers the subtypes when they are not yet
      // RegisterSubtype fills PROVIDER together with OPTIONS, so once BuildOptions has found the
      // scheme this lookup finds it too.
      ConstructorInfo cstr = PROVIDER[uri.Scheme.ToLower()];
      return cstr.Invoke(new object[] { options }) as DatabaseTranslationProvider;
    }

    public static DatabaseTranslationOptions BuildOptions(Uri uri)
    {
      try {
        // The indexer throws on an unknown scheme, which sends control to the catch that registers
        // the subtypes and tries once more.
        ConstructorInfo cstr = OPTIONS[uri.Scheme.ToLower()];
        return cstr.Invoke(new object[] { uri }) as DatabaseTranslationOptions;
      }
      catch {
        // plugins reordered on restart : ensure direct option is loaded
        try {
          // A failed direct registration is only logged, so the REST subtype is still registered.
          DirectDatabaseTranslationProvider.Register();
        }
        catch (Exception e) {
          AppConfig.commonLogger.log("", "Could not register direct translation provider : " + e.Message);
        }
        RestDatabaseTranslationProvider.Register();

        ConstructorInfo cstr;
        // If the scheme is still unknown, cstr stays null and the method returns null, which
        // SupportsTranslationProviderUri reads as unsupported.
        OPTIONS.TryGetValue(uri.Scheme.ToLower(), out cstr);
        if (cstr != null)
          return cstr.Invoke(new object[] { uri }) as DatabaseTranslationOptions;
        else
          return null;
      }
    }

    public ITranslationProvider CreateTranslationProvider(Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore)
    {
      if (!SupportsTranslationProviderUri(translationProviderUri))
        throw new Exception("Cannot handle URI.");
      // The cache key is the full URI text, and a cached provider returns before the credential
      // store is read, so credentials are only applied on first creation.
      if (providers.ContainsKey(translationProviderUri.ToString()))
        return providers[translationProviderUri.ToString()];
      DatabaseTranslationProvider provider = BuildProvider(translationProviderUri);
      providers[translationProviderUri.ToString()] = provider;
      if (credentialStore != null) {
        try {
          AppConfig.commonLogger.log("", "Trying to use credentials from Trados Store");
          string basic = credentialStore.GetCredential(translationProviderUri).Credential;
          // The stored credential is split at its first slash, so "user/p/w" gives user id "user"
          // and password "p/w". Without a slash, Substring throws and the catch logs it.
          provider.Options.UserId = basic.Substring(0, basic.IndexOf('/'));
          provider.Options.UserPassword = basic.Substring(basic.IndexOf('/') + 1);
          AppConfig.commonLogger.log("", "Found user id = " + provider.Options.UserId);
        }
        catch (Exception) {
          AppConfig.commonLogger.log("", "Could not find credentials for " + translationProviderUri);
        }
      }
      return provider;
    }

    public bool SupportsTranslationProviderUri(Uri translationProviderUri)
    {
      if (translationProviderUri == null)
        throw new ArgumentNullException("Translation provider URI not supported.");
      return BuildOptions(translationProviderUri) != null;
    }

    public TranslationProviderInfo GetTranslationProviderInfo(Uri translationProviderUri, string translationProviderState)
    {
      TranslationProviderInfo info = new TranslationProviderInfo();
      info.TranslationMethod = DatabaseTranslationOptions.ProviderTranslationMethod;
      // This builds a fresh provider only to read its name, without using or filling the cache.
      info.Name = BuildProvider(translationProviderUri).Name;
      return info;
    }
  }
}
