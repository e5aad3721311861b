/*
 * Builds a terminology provider from the URI through the translation factory's options registry,
 * then fills the user id and password from the credential store when one is given.
 */
using System;
using System.Linq;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	[TerminologyProviderFactory(Id = "Database_Terminology_Provider_Id", Name = "Database_Terminology_Provider_Name", Description = "Database_Terminology_Provider_Description")]
	public class DatabaseTerminologyProviderFactory : ITerminologyProviderFactory
	{
		public ITerminologyProvider CreateTerminologyProvider(Uri terminologyProviderUri, ITerminologyProviderCredentialStore credentialStore)
		{
			var ret = DatabaseTranslationProviderFactory.BuildOptions(terminologyProviderUri).BuildTerminologyProvider();
			if (credentialStore!=null)
			{
				try
				{
					AppConfig.commonLogger.log("","Trying to use credentials from Trados Store");
					var creds = credentialStore.GetCredential(terminologyProviderUri).CredentialString;
					// Splits at the first '/': "user/pass" gives "user" and "pass". Without a '/',
					// IndexOf returns -1, Substring throws, and the catch leaves the provider
					// without credentials.
					ret.Options.UserId = creds.Substring(0,creds.IndexOf('/'));
					ret.Options.UserPassword = creds.Substring(creds.IndexOf('/')+1);
					AppConfig.commonLogger.log("","Found user id = "+ret.Options.UserId);
				}
				catch(Exception)
				{
					AppConfig.commonLogger.log("","Could not find credentials for "+terminologyProviderUri);
				}
			}
			return ret;
		}	// CreateTerminologyProvider()

		public bool SupportsTerminologyProviderUri(Uri terminologyProviderUri)
		{
			// A scheme is supported when it is listed among the configured compatible schemes for
			// direct, odbc or rest.
			return DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(terminologyProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(terminologyProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(terminologyProviderUri.Scheme)
				;
		}
	}
}
