/*
 * Keeps a static map from URI scheme to an options constructor that takes a Uri, and turns
 * provider URIs into options and then into providers. Subtypes register once per protocol name.
 * BuildOptions tries the map and, on a miss, registers the direct and REST implementations before
 * one more lookup. Translation providers are cached per URI string, so repeated requests return
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.Database.Rest;

namespace StudioPlugin.TranslationProvider.Database
{
	[TranslationProviderFactory(Id="DatabaseTranslationProviderFactory",Name="DatabaseTranslationProviderFactory",Description="Searches in Postgresql database.")]
	public class DatabaseTranslationProviderFactory : ITranslationProviderFactory
	{
		/// <summary>
		/// Lookups use the lower-cased URI scheme; registering a scheme again replaces its
		/// constructor.
		/// </summary>
		private static readonly Dictionary<string, ConstructorInfo> OPTIONS = new Dictionary<string, ConstructorInfo>();

		public static void RegisterSubtype(string name, Type optionsType)
		{
			// Finds a public constructor taking a single Uri, stored for every scheme compatible
			// with this protocol name.
			var cons = optionsType.GetConstructor(new[]{typeof(Uri)});
			foreach (var proto in DatabaseProviderConfig.Compatibilities("protocol.Schemes."+name))
			{
				OPTIONS[proto] = cons;
				AppConfig.commonLogger.log("providerTypes","Registered subtype "+optionsType.Name+" for "+proto);
			}
		}	// RegisterSubtype()

		public static DatabaseTranslationOptions BuildOptions(Uri uri)
		{
			// Try current registrations
			try
			{
				// A missing scheme or a failing constructor throws, and the empty catch falls
				// through to registering the defaults.
				var cons = OPTIONS[uri.Scheme.ToLower()];
				return cons.Invoke(new object[]{uri}) as DatabaseTranslationOptions;
			} catch {}

			// Then for default implementations
			try
			{
				// A failing direct registration is logged and the REST registration still runs.
				DirectDatabaseTranslationProvider.Register();
			}
			catch (Exception e)
			{
				AppConfig.commonLogger.log("","Could not register direct translation provider : "+e.Message);
			}
			RestDatabaseTranslationProvider.Register();
			
			// Then try again
			ConstructorInfo cons2;
			OPTIONS.TryGetValue(uri.Scheme.ToLower(), out cons2);
			// Null is returned when the scheme is still unregistered, so callers chaining a Build
			// call need a registered scheme.
			if (cons2 != null)
				return cons2.Invoke(new object[]{uri}) as DatabaseTranslationOptions;

			// Nothing ...
			return null;
		}	// BuildOptions()

		private static Dictionary<string,DatabaseTranslationProvider> providers = new Dictionary<string, DatabaseTranslationProvider>();

		public ITranslationProvider CreateTranslationProvider(Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore)
		{
			if (!SupportsTranslationProviderUri(translationProviderUri))
				throw new Exception("Cannot handle URI.");
			// A cached provider is returned as is; credentials are applied only when it is first
			// created.
			if (providers.ContainsKey(translationProviderUri.ToString()))
				return providers[translationProviderUri.ToString()];
			var ret = BuildOptions(translationProviderUri).BuildTranslationMemoryProvider();
			providers[translationProviderUri.ToString()] = ret;
			if (credentialStore!=null)
			{
				try
				{
					AppConfig.commonLogger.log("","Trying to use credentials from Trados Store");
					// Same first-'/' split as above; a credential without '/' throws in Substring
					// and is logged.
					var creds = credentialStore.GetCredential(translationProviderUri).Credential;
					ret.Options.UserId = creds.Substring(0,creds.IndexOf('/'));
					ret.Options.UserPassword = creds.Substring(creds.IndexOf('/')+1);
					AppConfig.commonLogger.log("","Found user id = "+ret.Options.UserId);
				}
				catch(Exception)
				{
					AppConfig.commonLogger.log("","Could not find credentials for "+translationProviderUri);
				}
			}
			return ret;
		}	// CreateTranslationProvider()

		public bool SupportsTranslationProviderUri( Uri translationProviderUri )
		{
			// A null URI throws instead of returning false.
			if ( translationProviderUri == null )
				throw new ArgumentNullException( "Translation provider URI not supported.");
			if (OPTIONS.ContainsKey(translationProviderUri.Scheme.ToLower()))
				return true;
			return DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(translationProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(translationProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(translationProviderUri.Scheme)
				;
		}

		public TranslationProviderInfo GetTranslationProviderInfo(Uri translationProviderUri, string translationProviderState)
		{
			var info = new TranslationProviderInfo();
			info.TranslationMethod = DatabaseTranslationOptions.ProviderTranslationMethod;
			// Only the method and a name built from the URI are set; the state argument is not
			// used.
			info.Name = DatabaseProviderWinFormsUI.BuildInstanceName( translationProviderUri, false );
			return info;
		}	// GetTranslationProviderInfo
	
	}
}
