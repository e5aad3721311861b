/*
 * Adapts a translation-provider language direction so that a Normal search becomes either an
 * ExactSearch with a FullSearch fallback or a plain FullSearch, and defines the abstract options
 * base for database providers. The options keep every setting in one shared URI builder. The
 * URI-taking constructor moves any credentials out of that builder into UserId and UserPassword.
 * Reading Uri writes them back in the form chosen by the LoginStoreMethod dialog default, and
 * fillProperties exports the builder's parameters and names into a variable table.
 */
using System;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// Emulates a Normal search by asking the wrapped direction for an ExactSearch first and
	/// falling back to FullSearch only where nothing was found; every other mode is forwarded
	/// untouched.
	/// </summary>
	internal class EmulatedNormalSearchLanguageDirection :BoxLanguageDirection
	{
		public EmulatedNormalSearchLanguageDirection(ITranslationProviderLanguageDirection boxed)
			:base(boxed)
		{
		}
		public override SearchResults SearchSegment(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment segment)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchSegment(settings, segment);
			// Mode is set on the caller's settings object itself, so after the call that object
			// holds ExactSearch or FullSearch instead of NormalSearch.
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchSegment(settings, segment);
			// Any exact hit ends the search; only an empty exact result costs a second, FullSearch
			// call.
			if (res.Count>0) return res;
			settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchSegment(settings, segment);
		}
		public override SearchResults[] SearchSegments(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchSegments(settings, segments);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchSegments(settings, segments);
			settings.Mode=SearchMode.FullSearch;
			// The batch is searched exactly in one call, and then each empty entry is searched
			// singly with FullSearch; for result counts [2,0,1] only index 1 is searched again.
			for (var n=0;n<res.Length;n++) if (res[n].Count==0) res[n]=Boxed.SearchSegment(settings, segments[n]);
			return res;
		}
		public override SearchResults[] SearchSegmentsMasked(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments, bool[] mask)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchSegmentsMasked(settings, segments, mask);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchSegmentsMasked(settings, segments, mask);
			settings.Mode=SearchMode.FullSearch;
			// Entries whose mask is false are never searched again, even if their exact result is
			// empty.
			for (var n=0;n<res.Length;n++) if (mask[n] && res[n].Count==0) res[n]=Boxed.SearchSegment(settings, segments[n]);
			return res;
		}
		public override SearchResults SearchText(SearchSettings settings, string segment)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchText(settings, segment);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchText(settings, segment);
			if (res.Count>0) return res;
			settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchText(settings, segment);
		}
		public override SearchResults SearchTranslationUnit(SearchSettings settings, TranslationUnit translationUnit)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchTranslationUnit(settings, translationUnit);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchTranslationUnit(settings, translationUnit);
			if (res.Count>0) return res;
			settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchTranslationUnit(settings, translationUnit);
		}
		public override SearchResults[] SearchTranslationUnits(SearchSettings settings, TranslationUnit[] translationUnits)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchTranslationUnits(settings, translationUnits);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchTranslationUnits(settings, translationUnits);
			settings.Mode=SearchMode.FullSearch;
			for (var n=0;n<res.Length;n++) if (res[n].Count==0) res[n]=Boxed.SearchTranslationUnit(settings, translationUnits[n]);
			return res;
		}
		public override SearchResults[] SearchTranslationUnitsMasked(SearchSettings settings, TranslationUnit[] translationUnits, bool[] mask)
		{
			if (settings.Mode!=SearchMode.NormalSearch) return Boxed.SearchTranslationUnitsMasked(settings, translationUnits, mask);
			settings.Mode=SearchMode.ExactSearch;
			var res=Boxed.SearchTranslationUnitsMasked(settings, translationUnits, mask);
			settings.Mode=SearchMode.FullSearch;
			for (var n=0;n<res.Length;n++) if (mask[n] && res[n].Count==0) res[n]=Boxed.SearchTranslationUnit(settings, translationUnits[n]);
			return res;
		}
	}

	/// <summary>
	/// Turns a requested Normal search into a Full (fuzzy) search; all other modes are passed on unchanged. Used for servers when Concordance search not Normal but Fuzzy.
	/// </summary>
	internal class FuzzyOnlyNormalSearchLanguageDirection : BoxLanguageDirection
	{
		public FuzzyOnlyNormalSearchLanguageDirection(ITranslationProviderLanguageDirection boxed)
			:base(boxed)
		{
		}
		public override SearchResults SearchSegment(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment segment)
		{
			// The mode change also stays on the caller's settings object after the call returns.
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchSegment(settings, segment);
		}
		public override SearchResults[] SearchSegments(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchSegments(settings, segments);
		}
		public override SearchResults[] SearchSegmentsMasked(SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments, bool[] mask)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchSegmentsMasked(settings, segments, mask);
		}
		public override SearchResults SearchText(SearchSettings settings, string segment)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchText(settings, segment);
		}
		public override SearchResults SearchTranslationUnit(SearchSettings settings, TranslationUnit translationUnit)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchTranslationUnit(settings, translationUnit);
		}
		public override SearchResults[] SearchTranslationUnits(SearchSettings settings, TranslationUnit[] translationUnits)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchTranslationUnits(settings, translationUnits);
		}
		public override SearchResults[] SearchTranslationUnitsMasked(SearchSettings settings, TranslationUnit[] translationUnits, bool[] mask)
		{
			if (settings.Mode==SearchMode.NormalSearch) settings.Mode=SearchMode.FullSearch;
			return Boxed.SearchTranslationUnitsMasked(settings, translationUnits, mask);
		}
	}


	/// <summary>
	/// Subclasses supply the provider builders, the dialog, validation and the naming properties,
	/// while this base manages the URI parameters and the credentials.
	/// </summary>
	public abstract class DatabaseTranslationOptions
    {
		public string UserId { get; set; }
		public string UserPassword { get; set; }
		public bool InsertTags
		{
			// Yields true only when the "instags" parameter is exactly "true", so a missing
			// parameter or "True" both read as false.
			get { return _uriBuilder["instags"]!=null && _uriBuilder["instags"].Equals("true"); }
			set { _uriBuilder["instags"]=(value?"true":"false"); }
		}
		public string ConfigFile
		{
			get { return _uriBuilder["config"]; }
			set { _uriBuilder["config"] = value; }
		}

		/// <summary>
		/// This class is in project to standardize how plugin options are worked on.
		/// When called options for concrete database, it builds uri for it, OptionsDialog to get DatabaseTranslationProvider instance
		/// and fillProperties to get available vars for it.
		/// </summary>
		protected DatabaseTranslationOptions(string scheme)
		{
			_uriBuilder=new TranslationProviderUriBuilder(scheme);
		}

		/// <summary>
		/// A "user" or "pass" query parameter wins over the URI's user-info part, and whichever
		/// source is used is cleared from the builder. The stored URI therefore holds no
		/// credentials until Uri writes them back.
		/// </summary>
		protected DatabaseTranslationOptions(Uri uri)
		{
			_uriBuilder = new TranslationProviderUriBuilder(uri);
			if (_uriBuilder["user"]!=null)
			{
				UserId = _uriBuilder["user"];
				_uriBuilder["user"] = null;
			}
			else if (_uriBuilder.UserName != null)
			{
				UserId = _uriBuilder.UserName;
				_uriBuilder.UserName = null;
			}
			if (_uriBuilder["pass"]!=null)
			{
				UserPassword = _uriBuilder["pass"];
				_uriBuilder["pass"] = null;
			}
			else if (_uriBuilder.Password != null)
			{
				UserPassword = _uriBuilder.Password;
				_uriBuilder.Password = null;
			}
		}

		public abstract DatabaseTranslationProvider BuildTranslationMemoryProvider();
		public abstract DatabaseTerminologyProvider BuildTerminologyProvider();
		public abstract void validate(DatabaseProvider provider, bool readStructure);
		public abstract OptionsDialog CreateDialog();
		public Uri Uri
		{
			get
			{
				// LoginStoreMethod defaults to "UriStart", which puts the credentials in the
				// user-info part, while "UriParams" puts them in user/pass parameters; both
				// comparisons ignore case, and any other value writes neither.
				if ("UriStart".Equals(DatabaseProviderConfig.DialogDefault(Type,"LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase))
				{
					_uriBuilder.UserName = UserId;
					_uriBuilder.Password = UserPassword;
				}
				if ("UriParams".Equals(DatabaseProviderConfig.DialogDefault(Type, "LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase))
				{
					_uriBuilder["user"] = UserId;
					_uriBuilder["pass"] = UserPassword;
				}
				// A host name is filled in only when the builder has none, and if the subclass's
				// HostName throws, an empty host is used instead.
				if (_uriBuilder.HostName==null)
				{
					try
					{
						_uriBuilder.HostName=HostName;
					}
					catch { _uriBuilder.HostName=""; }
				}
				return _uriBuilder.Uri;
			}
		}

		public abstract string Type { get; }
		public abstract string ShortName { get; }
		public abstract string LongName { get; }
		public abstract string HostName { get; }


		/// <summary>
		/// The default implementation returns TranslationMethod.MachineTranslation
		/// </summary>
		public static readonly TranslationMethod ProviderTranslationMethod = TranslationMethod.MachineTranslation;
		/// <summary>
		/// Every parameter accessor and the Uri getter read and write this one builder, so a value
		/// set through one property shows up in the URI and in fillProperties.
		/// </summary>
		protected TranslationProviderUriBuilder _uriBuilder;

		/// <summary>
		/// Each URI parameter becomes "Database.&lt;key&gt;". If Uri was read earlier with the
		/// "UriParams" method, the user and pass parameters are in the builder and are exported as
		/// well.
		/// </summary>
		public virtual void fillProperties(CiTable<string> table)
		{
			foreach (var key in _uriBuilder.ParameterKeys)
				table["Database." + key]=_uriBuilder[key];
			table["Database.ShortName"]=ShortName;
			table["Database.ShortName.AsFile"]=ShortName;
			// AsFile replaces each invalid file-name character with '_', so "my:db" gives "my_db";
			// when ShortName is null the entry simply stays null.
			if (ShortName!=null) foreach (var c in System.IO.Path.GetInvalidFileNameChars())
				table["Database.ShortName.AsFile"]=table["Database.ShortName.AsFile"].Replace(c, '_');
			table["Database.LongName"]=LongName;
		}
    }
}
