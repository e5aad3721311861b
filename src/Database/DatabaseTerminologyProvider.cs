/*
 * Adapts a database glossary to the terminology provider interface. Search splits the query into
 * distinct letter-only words, clears the entry list and passes the words to the subclass's
 * DoSearchWords. Each hit is built through CreateSearchResult, which also appends a two-language
 * entry whose 1-based position becomes the result id. GetEntry returns that entry by id until the
 * next Search clears the list. Source and target languages are resolved once from configured
 * fallbacks and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	public abstract class DatabaseTerminologyProvider : DatabaseProvider, ITerminologyProvider, IDisposable
	{
		/// <summary>
		/// Receives the distinct words and the caller's limit; whatever it adds to res is what
		/// Search returns, and hits built with CreateSearchResult can later be fetched by GetEntry.
		/// </summary>
		protected abstract void DoSearchWords(ISet<string> words, IList<ISearchResult> res, int maxResultsCount);

		/// <summary>
		/// Matches runs of Unicode letters only, so digits and punctuation split words: "don't"
		/// yields "don" and "t".
		/// </summary>
		private static readonly Regex RE_WORD = new Regex(@"\p{L}+");

		public abstract void AddTermToGlossary(string src, string tra, string note, ICollection<KeyValuePair<string,string>> properties);

		private IList<ILanguage> Languages = null;
		/// <summary>
		/// An entry's id is its index plus one, so the list is only ever appended to or cleared.
		/// </summary>
		private List<IEntry> entries = new List<IEntry>();

		protected DatabaseTerminologyProvider( DatabaseTranslationOptions opt ) : base(opt)
		{
			logger.log("start","Creating terminology provider for "+opt.LongName);
			// The start message above uses the inherited logger; after this line the provider logs
			// through the one configured for these options under "MERGE".
			logger = config.getLogger(Options,"MERGE");
		}

		/// <summary>
		/// The cast holds because GetLanguage only returns DefinitionLanguage objects.
		/// </summary>
		public IDefinition Definition { get => new Definition(new List<IDescriptiveField>(),GetLanguages().Cast<IDefinitionLanguage>().ToList()); }
		public string Id => Name;
		public string Description => PluginResources.Plugin_Description;
		public bool SearchEnabled => true;
		public TerminologyProviderType Type => TerminologyProviderType.Custom;

		public void Dispose() {}

		public IList<ILanguage> GetLanguages()
		{
			if (Languages!=null)
				return Languages;
			
			logger.log("config-detail","Searching languages for "+Options.LongName);

			var ls = new List<ILanguage>(2);
			ls.Add(GetLanguage("SrcLang"));
			ls.Add(GetLanguage("TraLang"));
			
			// Index 0 is the source language and index 1 the target; AddEntry and
			// CreateSearchResult rely on this order.
			return Languages = ls;
		}

		private ILanguage GetLanguage(string param)
		{
			// The setting is a comma-separated list of sources tried in order, and the first one
			// that yields a culture wins. For example, "db,ci:en-US" uses the database language
			// and falls back to en-US; if every source fails, the exception at the end is thrown.
			foreach(var type in config.TerminologyConfig[param].Split(','))
			{
				if (type.Equals("db",StringComparison.CurrentCultureIgnoreCase))
				{
					logger.log("config-detail",param+" : Trying from database");
					// Metadata is loaded lazily: validate(true) is called only when the value is
					// missing, and then the value is read again.
					if (meta[param]==null) validate(true);
					if (meta[param]!=null)
					{
						try
						{
							var culture = new CultureInfo(meta[param].ToString());
							logger.log("config",param+" taken from database : "+culture+" ("+culture.EnglishName+")");
							return new Sdl.Terminology.TerminologyProvider.Core.DefinitionLanguage()
							{
								IsBidirectional = true,
								Locale = culture,
								Name = culture.EnglishName,
								TargetOnly = false
							};
						}
						catch(Exception e)
						{
							logger.log("config-detail",param+" cannot be taken from db: "+e.Message);
						}
					}
					continue;
				}
				if (type.StartsWith("dyn:",StringComparison.CurrentCultureIgnoreCase))
				{
					logger.log("config-detail",param+" : Trying from recognition (URI = "+Options.Uri+")");
					var dyn = DynamicDialogs.RecognizerExpression.recognize(Options.Uri);
					if (dyn != null && dyn.Values != null)
					{
						try
						{
							logger.log("config-detail",Options.ShortName+"/"+param+" : Recognized as "+dyn.ConfigReference.Name);
							logger.log("config-detail","Values = "+string.Join(",",dyn.Values.Keys));
							// The text after "dyn:" is either a key into the recognized values
							// ("dyn:lang" reads Values["lang"]) or, if it contains '$', a template
							// filled from them. A missing key throws and the loop moves to the
							// next source.
							var code = type.Substring(4);
							if (code.Contains('$'))
								code = AppConfig.commonInterpolation.Vars_Interpolation(code, dyn.Values, null);
							else
								code = dyn.Values[code];
							var culture = new CultureInfo(code);
							logger.log("config",param+" taken from recognition : "+culture+" ("+culture.EnglishName+")");
							return new Sdl.Terminology.TerminologyProvider.Core.DefinitionLanguage()
							{
								IsBidirectional = true,
								Locale = culture,
								Name = culture.EnglishName,
								TargetOnly = false
							};
						}
						catch(Exception e)
						{
							logger.log("config-detail",param+" cannot be taken from recognition: "+e.Message);
						}
					}
					continue;
				}
				if (type.StartsWith("text:",StringComparison.CurrentCultureIgnoreCase))
				{
					logger.log("config-detail",param+" : Trying from text");
					// Format is text:culture[:name]. "text:fr-FR:French" is named French, while
					// "text:fr-FR" uses the English culture name. With no catch here, an invalid
					// culture ends the lookup with its exception.
					var info = type.Split(':');
					var culture = new CultureInfo(info[1]);
					logger.log("config",param+" taken from text : "+type.Substring(5));
					return new Sdl.Terminology.TerminologyProvider.Core.DefinitionLanguage()
					{
						Locale = culture,
						IsBidirectional = true,
						Name = info.Length > 2 ? info[2] : culture.EnglishName,
						TargetOnly = false
					};
				}
				if (type.StartsWith("ci:",StringComparison.CurrentCultureIgnoreCase))
				{
					try
					{
						logger.log("config-detail",param+" : Trying from specific culture info");
						var culture = new CultureInfo(type.Substring(3));
						logger.log("config",param+" language taken fixed culture info : "+culture+" ("+culture.EnglishName+")");
						return new Sdl.Terminology.TerminologyProvider.Core.DefinitionLanguage()
						{
							IsBidirectional = true,
							Locale = culture,
							Name = culture.EnglishName,
							TargetOnly = false
						};
					}
					catch(Exception e)
					{
						logger.log("config-detail",param+" cannot be taken from culture info: "+e.Message);
					}
					continue;
				}
			}
			throw new Exception(Options+" : could not set "+param);
		}

		public void SetDefault(bool value) {}

		protected void CleanEntries()
		{
			entries.Clear();
		}

		/// <summary>
		/// Stores the source term under language 0, the target term under language 1, a Note field
		/// and one field per property. Returns the new count, which is the entry's 1-based id.
		/// </summary>
		private int AddEntry(string src, string tra, string note, CiTable<string> properties)
		{
			var ls = GetLanguages();
			var entry = new Entry() { Id = entries.Count + 1 };
			entries.Add(entry);
			var sourceLanguage = new EntryLanguage()
			{
				Locale = ls[0].Locale,
				Name = ls[0].Name,
				ParentEntry = entry
			};
			entry.Languages.Add(sourceLanguage);
			sourceLanguage.Terms.Add(new EntryTerm(){ParentLanguage = sourceLanguage, Value=src});
			var targetLanguage = new EntryLanguage()
			{
				Locale = ls[1].Locale,
				Name = ls[1].Name,
				ParentEntry = entry
			};
			entry.Languages.Add(targetLanguage);
			targetLanguage.Terms.Add(new EntryTerm(){ParentLanguage = targetLanguage, Value=tra});
			entry.Fields.Add(new EntryField(){Name="Note",Value=note});
			foreach(var p in properties)
				entry.Fields.Add(new EntryField(){Name=p.Key,Value=p.Value});
			logger.log("search","AddEntry("+entries.Count+"): "+ls[0].Name+"/"+ls[1].Name);
			return entries.Count;
		}

		/// <summary>
		/// The result carries the source text and source language, and its id points at the entry
		/// just added.
		/// </summary>
		internal SearchResult CreateSearchResult(string src, string tra, string note, int score, CiTable<string> properties)
		{
			var res = new SearchResult()
			{
				Text = src,
				Language = GetLanguages()[0],
				Score = score
			};
			res.Id = AddEntry(src,tra,note,properties);
			logger.log("search","CreateSearchResult "+res.Language.Locale+"; "+score+"; "+res.Id);
			return res;
		}	// CreateSearchResult

		/// <summary>
		/// Index is id - 1. An id of 0, or one past the current list (such as an id from before the
		/// last Search), is caught, logged and yields null.
		/// </summary>
		public IEntry GetEntry(int id)
		{
			logger.log("search","GetEntry("+id+")");
			try
			{
				return entries[id-1];
			}
			catch (Exception e)
			{
				logger.log("","GetEntry("+id+"):"+e.Message+"\n"+e.StackTrace);
				return null;
			}
		}

		/// <summary>
		/// The languages argument is only logged; the whole entry is returned.
		/// </summary>
		public IEntry GetEntry(int id, IEnumerable<ILanguage> languages)
		{
			logger.log("search","GetEntry("+id+", "+string.Join(",",languages.Select(item=>item.Locale.CompareInfo.ToString())));
			try
			{
				return entries[id-1];
			}
			catch(Exception e)
			{
				logger.log("","GetEntry("+id+","+languages+"):"+e.Message+"\n"+e.StackTrace);
				return null;
			}
		}

		public IList<ISearchResult> Search(string text, ILanguage source, ILanguage destination, int maxResultsCount, SearchMode mode, bool targetRequired)
		{
			logger.log("search",
				"Searching "+text+" (src="+source.Name+",tra="+destination.Name+",max="+maxResultsCount+",mode="+mode
					+",targetRequired="+targetRequired);
			// Words repeated in the text are looked up once; the default string comparison is
			// case-sensitive, so "Word" and "word" are both kept.
			var words = new HashSet<string>();
			foreach(Match m in RE_WORD.Matches(text))
				words.Add(m.Groups[0].Value);
			var res = new List<ISearchResult>();
			// Clearing first makes ids restart at 1, so ids from earlier searches no longer
			// resolve to their old entries.
			CleanEntries();
			DoSearchWords(words,res,maxResultsCount);
			return res;
		}	// Search
	}
}
