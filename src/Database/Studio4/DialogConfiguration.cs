/*
 * Turns a configured connection-URI template for each dialog into regular expressions, then uses
 * them to recognize concrete URIs and recover their field values. The constructor reads the
 * template and builds one recognizer for the base URI, plus one for each changer option that has
 * its own URI. It also reads instance names and creation-service settings, which depend on
 * restriction checks. The static recognize method tries each configured dialog's check in turn and
 * keeps results in a weakly referenced cache keyed by URI. check maps capture group x+1 of a
 * recognizer to entry x of its parallel variable list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;
using DatabaseProviderWinFormsUI;

namespace StudioPlugin.TranslationProvider.Database
{
	internal class DialogConfigDynamicInstance: DialogConfigDynamic
	{
		/// <summary>
		/// Template URI read from &lt;name&gt;.URI; buildRecognizerExpression expands its
		/// ${Field.X} and ${Const.X} placeholders into regex parts.
		/// </summary>
		private string _uriString;

		public DialogConfigDynamicInstance (string name, CiTable<string> Conf):base(name, Conf)
		{
			_uriString = Conf[name+".URI"];
			// This runs before the scheme checks below, so a template without "://" fails here
			// with "Not a valid URL" rather than at their Substring calls.
			buildRecognizerExpressions(Conf);

            // The scheme is the template text before its first ':'. If it is listed as a direct
            // scheme (or an odbc scheme, below) and that provider is not installed, construction
            // fails.
            if (!Direct.NpgsqlTranslationOptions.IsInstalled)
                if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(UriString.Substring(0, UriString.IndexOf(':'))))
                    throw new Exception("Protocol Npgsql is not installed");
            if (!Direct.OdbcOptions.IsInstalled)
                if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(UriString.Substring(0, UriString.IndexOf(':'))))
                    throw new Exception("Protocol Odbc is not installed");

			ShortInstanceName = Conf[name+".ShortInstanceName"];
			LongInstanceName = Conf[name+".LongInstanceName"];

			// Each name falls back to <name>.InstanceName when its own key is absent.
			if (ShortInstanceName == null)
				ShortInstanceName = Conf [name + ".InstanceName"];
			if (LongInstanceName == null)
				LongInstanceName = Conf [name + ".InstanceName"];

			var ipAddr = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

			// With no parameter, only the dialog-level and Common-level general restrictions are
			// consulted; when creation is denied, the creation-service properties stay null.
			bool allowed = CheckCreationAllowed (Conf, name, null);
			if (allowed) {
				AppConfig.commonLogger.log ("config", "No restriction, creating creation service URL");
				CreationServiceUrl = Conf [name + ".CreationService.Url"];
				CreationServiceExpect = Conf [name + ".CreationService.Expect"];
				CreationServiceAuth = Conf [name + ".CreationService.Auth"];

				// The extra creation dialog is built only when its title key is present and
				// non-empty.
				if ((Conf[name+".creationService.Extra.Title"] != null) && (Conf[name+".creationService.Extra.Title"].Length > 0))
					CreationServiceExtraDialog = new DialogConfigDynamicObject (name + ".CreationService.Extra", Conf);
			}
		}
			
		public override string UriString {get {return _uriString;} protected set {_uriString = value;}} 

		public string ShortInstanceName {get; private set;}
		public string LongInstanceName {get; private set;}
		public string CreationServiceUrl {get; private set;}
		public string CreationServiceAuth {get; private set;}
		public string CreationServiceExpect {get; private set;}
		public DialogConfigDynamicObject CreationServiceExtraDialog{get; private set;}

		public override OptionsDialog CreateDialog()
		{
			return new DynamicOptionsForm (this, null);
		}

		/// <summary>
		/// recognizerExpressions, varLists and changerAffects are parallel: index 0 is the base URI
		/// and later indexes are changer-specific URIs.
		/// </summary>
		private Regex[] recognizerExpressions;
		private List<string>[] varLists;

		/// <summary>
		/// Holds "" for the base URI and "changer:value" for each changer recognizer; check uses it
		/// to force the changer's value.
		/// </summary>
		private List<string> changerAffects;

		private void buildRecognizerExpressions(CiTable<string> Conf)
		{
			List<Regex> R = new List<Regex>();
			List<List<string>> Lists = new List<List<string>>();
			changerAffects = new List<string>();
			changerAffects.Add("");

			List<string> Li = new List<string>();
			R.Add (buildRecognizerExpression (_uriString, Conf, Li));
			Lists.Add (Li);
			// An absent Changers.List yields a single empty name, which is skipped when no type is
			// configured for it.
			foreach (string changer in (Conf ["Changers.List"] ?? "").Split(new char[]{','})) {
				string type = Conf [ "Changers.Field." + changer + ".Type" ];
				if (type == null)
					type = Conf [ "Common.Field." + changer + ".Type" ];
				if (type == null)
					continue;
				// Drops the leading word up to the first space, so "changer list:..." becomes
				// "list:...". A "restricted" prefix is then cut up to its first '-'.
				if (type.StartsWith ("changer", StringComparison.CurrentCultureIgnoreCase))
					type = type.Substring (type.IndexOf(' ') + 1);
				if (type.Trim ().StartsWith ("restricted", StringComparison.CurrentCultureIgnoreCase))
					type = type.Substring (type.IndexOf ('-') + 1);
				// The option regex is split into its alternatives. The next two lines strip the
				// first character of the first alternative and the last character of the last one,
				// removing the wrapping delimiters.
				string [] Matches = DialogFieldOther.ToRegex (type, changer, true, true, VarInterpolation.Regex_Variables.Match ("${Field." + changer + "}")).Split(new char[]{'|'});
				Matches [0] = Matches [0].Substring (1);
				Matches [Matches.Length - 1] = Matches [Matches.Length - 1].Substring(0, Matches [Matches.Length - 1].Length - 1);
				// Values[i] is the text after "==" in the i-th '|' item following the first ':',
				// paired by position with Matches[i]; for example "x:a==1|b==2" gives "1" and "2".
				string [] Values = type.Substring(type.IndexOf(':') + 1).Split(new char[]{'|'}).Select(item => item.Substring (item.IndexOf ("==") + 2)).ToArray();

				for (int i = 0; i < Matches.Length; i++) {
					// An option gets its own recognizer only when a non-empty <Name>.URI_<option>
					// key exists; '-' in the option becomes '_' in the key.
					string uri = Conf [Name + ".URI_" + Matches [i].Replace ('-','_')];
					AppConfig.commonLogger.log("dynamicform", "URI<" + Matches[i] + ">=" + uri);
					if ((uri != null) && (uri.Length > 0)) {
						Lists.Add (Li = new List<string> ());
						R.Add (buildRecognizerExpression (uri, Conf, Li));
						changerAffects.Add (changer + ":" + Values[i]);
					}
				}
			}
			recognizerExpressions = R.ToArray ();
			varLists = Lists.ToArray ();
		}

		/// <summary>
		/// Converts a URI template into a regex and appends the name of each recorded capturing
		/// group to varList in order of appearance, so that group x+1 maps to varList[x].
		/// </summary>
		private Regex buildRecognizerExpression(string regex, CiTable<string> Conf, List<string> varList)
		{
			// Add escapes for non-field fields
			regex = Regex.Replace (regex, @"(^|\})(.+?)\{", match => {
				string escp = Regex.Replace (match.Groups [2].Value, @"([\.\?\^])", @"\$1");
				return match.Groups [1].Value + escp + '{';
			});

			// Server expression
			if (regex.IndexOf ("://") < 0)
				throw new Exception ("Not a valid URL");
			// The server part is the text between "://" and the next '/', or to the end of the
			// template.
			string server_expr = regex.Substring (regex.IndexOf ("://") + 3);
			if (server_expr.Contains ("/"))
				server_expr = server_expr.Substring (0, server_expr.IndexOf ("/"));

			// Adjust user/pass expressions. Should be optional
			if (!server_expr.Contains ("@")) {
				// Every occurrence of the server text gets an optional user[:pass]@ prefix built
				// from field placeholders. The user= and pass= query parameters also become
				// optional groups.
				regex = regex.Replace (server_expr, "(?:${Field.User}(?::${Field.Pass})?@)?"+server_expr);
				regex = Regex.Replace (regex, @"\&?user=([^\&]+)", "(?:$0)?");
				regex = Regex.Replace (regex, @"\&?pass=([^\&]+)", "(?:$0)?");
			}

			// Optionate all ports if not there
			regex = Regex.Replace (regex, @"//([\w\.\-]+?):(\d+?)/", match => "//" + match.Groups[1].Value + "(?:\\:" + match.Groups[2].Value + ")?/");

			// Escaped ASCII
			regex = Regex.Replace (regex, @"\%([0-9A-Fa-f]{2})", match => {
				// Each %XX escape may match either the decoded character, backslash-escaped, or
				// the literal escape; for example %2F becomes (?:\/|%2F).
				int num = Int32.Parse (match.Groups [1].Value, System.Globalization.NumberStyles.HexNumber);
				return @"(?:\" + ((char)num) + @"|" + match.Groups [0].Value + ")";
			});

			// Evaluate constants
			if (regex.ToLower().Contains ("${const")) {
				// Constants come from this dialog's constant table. The loop repeats replaceConsts
				// because one pass resolves only the innermost level of nested constants.
				CiTable<string> consts = DatabaseProviderConfig.DialogConstants (Name);
				while (regex.ToLower().Contains ("${const")) {
					AppConfig.commonLogger.log ("dialog-constants", "Reducing constants in " + regex);
					regex = replaceConsts (regex, consts);
				}
			}

			// Variables order
			int varOrder = 1;
			for (;;) {
				// Alternative groups are read as Alt_1, Alt_2 and so on until a .Part key is
				// missing or empty. Each Part is the placeholder text it replaces in the template.
				string alt_var = Conf [Name + ".Regex.Alt_" + varOrder + ".Part"];
				if ((alt_var == null) || (alt_var.Length == 0))
					break;

				string alt_replace = @"(?:" + alt_var + ")";
				// Placeholders before the alternative are expanded first, in capture mode, so
				// their groups and varList entries come before the alternative's.
				regex = VarInterpolation.Regex_Variables.Replace (regex.Substring (0, regex.IndexOf (alt_var))
					,match => ExpandFieldTypes (match, varList, Conf)) + regex.Substring (regex.IndexOf(alt_var));
				string fieldDest = null;
				Match varMatch = VarInterpolation.Regex_Variables.Match(alt_var);
				if (varMatch.Success)
					fieldDest = varMatch.Groups [2].Value;
				// Removes the first six characters, the "Field." prefix, leaving the destination
				// field name.
				fieldDest = fieldDest.Substring (6);
				// This entry names the capture of the Part's own placeholder, which becomes the
				// first branch of alt_replace.
				varList.Add(fieldDest);
				// Get alternatives
				for (int alternative = 1;; alternative++) {
					// Each alternative becomes its own capturing branch with non-capturing
					// placeholders. Its varList entry "Alt.N.k:field=value" tells check which
					// fixed value to set when that branch matched.
					string alt_expr = Conf [Name + ".Regex.Alt_" + varOrder + ".Alt_" + alternative + ".Expr"];
					if ((alt_expr == null) || (alt_expr.Length == 0))
						break;
					alt_replace += "|(" + VarInterpolation.Regex_Variables.Replace (alt_expr
						,mex => ExpandFieldTypes(mex, null, Conf)) + ")";
					varList.Add ("Alt." + varOrder + "." + alternative + ":" + fieldDest + "="
						+ Conf [Name + ".Regex.Alt_" + varOrder + ".Alt_" + alternative + ".Val"]);
				}
				// Replace ${Field.X} => (?:.+?) because ${Field.X} has already been substituted
				alt_replace = VarInterpolation.Regex_Variables.Replace (alt_replace
					,m => ExpandFieldTypes(m, new List<string>(), Conf));
				// For a mandatory free-text field with one alternative E, the group is
				// (?:(?:(.+?))|(E)); an IsEmpty key adds a trailing '?' so the whole group is
				// optional.
				if (Conf [Name + ".Regex.Alt_" + varOrder + ".IsEmpty"] != null)
					regex = regex.Replace (alt_var, @"(?:" + alt_replace + @")?");
				else
					regex = regex.Replace (alt_var, @"(?:" + alt_replace + @")");

				varOrder++;
			}

			// "Free text" vars must go after "Order" vars
			regex = VarInterpolation.Regex_Variables.Replace (regex
				, m => ExpandFieldTypes(m, varList, Conf));
			// The resulting pattern is not anchored, so check's Match can succeed on just part of
			// the URI.
			return new Regex(regex);
		}

		/// <summary>
		/// Resolves one level of ${Const.X} references, matched ignoring case and ending at the
		/// first '}'; nested references are therefore handled over repeated calls.
		/// </summary>
		private string replaceConsts(string regex, CiTable<string> consts)
		{
			return Regex.Replace (regex, @"\$\{Const\.(.+?)\}", m => {
				string match = m.Groups [1].Value;
				AppConfig.commonLogger.log ("dialog-constants", "Evaluating constant " + match);
				string output;
				// A nested reference such as ${Const.A${Const.B}} matches as "A${Const.B". The
				// inner reference is resolved here and the outer prefix is kept for the next pass.
				if (match.Contains ("${Const.")) {
					output = "${Const." + replaceConsts (match + "}", consts);
				} else if (match.Contains ("${")) {
					// A field placeholder inside a constant name becomes an optional non-capturing
					// pattern P. For example, ${Const.Db${Field.T}} turns into "${Const.Db" + P +
					// "?}", which the next pass treats as a key pattern because it contains '('.
					output = "${Const." + VarInterpolation.Regex_Variables.Replace (match + "}", m2 => ExpandFieldTypes(m2, null, consts) + "?") ;
				} else if (match.Contains ("(")) {
					// A name containing '(' is treated as a pattern: each constant whose key
					// matches "Const." plus that name, unanchored and ignoring case, adds its
					// value to one alternation.
					HashSet<string> results = new HashSet<string>();
					foreach (KeyValuePair<string,string> pair in consts)
					{
						if (Regex.IsMatch (pair.Key, "Const." + match, RegexOptions.IgnoreCase))
							results.Add(pair.Value);
					}
					output = "(?:" + String.Join ("|", results.ToArray ()) + ")";
				} else {
					output = consts["Const." + match];
				}
				return output;
			}, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Maps URIs to recognition results through weak references, so entries can be collected
		/// and are then recomputed; both recognize and check write to it.
		/// </summary>
		private	static Dictionary<Uri, WeakReference> cache = new Dictionary<Uri, WeakReference> ();

		/// <summary>
		/// Result of matching a URI: the dialog that recognized it and the field values taken from
		/// it. An unrecognized URI yields an instance whose properties are all unset.
		/// </summary>
		public class DynamicRecognition
		{
			public DialogConfigDynamicInstance ConfigReference {get; set;}
			public CiTable<string> Values {get; set;}
			public string ShortName {get; set;}
			public string LongName {get; set;}
			public bool? ReadOnly {get; set;}
		}

		/// <summary>
		/// Returns a live cached result when one is present; otherwise the first dialog in
		/// DynamicDialogsList whose check succeeds wins.
		/// </summary>
		public static DynamicRecognition recognize(Uri uri0)
		{
			if (cache.ContainsKey (uri0) && cache[uri0].IsAlive) {
				AppConfig.commonLogger.log ("dynamicform-cache", uri0 + " in cache");
				return cache [uri0].Target as DynamicRecognition;
			} else {
				foreach (DialogConfigDynamicInstance conf in DatabaseProviderConfig.DynamicDialogsList()) {
					DynamicRecognition result = conf.check (uri0);
					if (result != null) {
						AppConfig.commonLogger.log ("dynamicform", "URI " + uri0 + " recognized as " + result.ConfigReference.Name);
						cache [uri0] = new WeakReference (result);
						return result;
					}
				}

				// Unrecognized URIs are cached as well, as an empty result, so callers receive a
				// non-null object with a null ConfigReference.
				DynamicRecognition unrecognized = new DynamicRecognition ();
				cache [uri0] = new WeakReference (unrecognized);
				return unrecognized;
			}
		}

		/// <summary>
		/// Tries this dialog's recognizers in index order and returns null when none matches.
		/// </summary>
		public DynamicRecognition check(Uri uri0)
		{
			// Match Db type
			AppConfig.commonLogger.log("dynamicform", "Check: Comparing " + uri0 + " with mem type " + Name);
			for (int i = 0; i < recognizerExpressions.Length; i++) {
				List<string> varList;
				Match test;

				// A cheap pre-filter: the regex text before its first ':' must equal the URI
				// scheme, ignoring case.
				if (!uri0.Scheme.Equals (recognizerExpressions [i].ToString ().Substring (0, recognizerExpressions [i].ToString ().IndexOf (':')), StringComparison.CurrentCultureIgnoreCase))
					continue;

				varList = varLists [i];
				test = recognizerExpressions [i].Match (uri0.ToString ());
				if (test.Success) {

					CiTable<string> values = new CiTable<string> ();
	
					// Group x+1 is assigned to varList[x]; groups that did not take part leave the
					// name unset.
					for (int x = 0; x < varList.Count; x++)
						if (test.Groups [x + 1].Success)
							values [varList [x]] = test.Groups [x + 1].Value;

					// If a check succeeded, act accordingly...
					for (int x = 0; x < varList.Count; x++)
						if (varList [x].Contains (':') && varList [x].Contains ('=')) {
							// For an "Alt.N.k:field=value" entry, read is "Alt.N.k", and if that
							// alternative's branch matched, field receives the fixed value.
							string read = varList [x].Substring (0, varList [x].IndexOf (':'));
							string rest = varList [x].Substring (varList [x].IndexOf (':') + 1);

							if (!rest.Contains ('=')) {
								AppConfig.commonLogger.log ("dynamicform", "Wrong variable spec: " + varList [x] + " (read=" + read + " and rest=" + rest);
								break;
							} else {
								string varname = rest.Substring(0, rest.IndexOf ('='));
								string value = rest.Substring (rest.IndexOf ('=') + 1);
								if (test.Groups[x + 1].Success)
									values [varname] = value;
							}
						}

					// Just to assure that changer is interpreted in any way
					// Should be overwritten somehow by previous values in any normal scenario
					if (changerAffects [i].Contains (":"))
						values[changerAffects[i].Substring(0, changerAffects[i].IndexOf(":"))] = changerAffects[i].Substring(changerAffects[i].IndexOf(":") + 1);

					// The debug text is built inside a delegate that is passed to the logger.
					AppConfig.commonLogger.log("dynamicform", new LogProvider(delegate() {
						System.Text.StringBuilder debug = new System.Text.StringBuilder ("Recognition succeeded: { ");
						for (int x = 0; x < varList.Count; x++) {
							debug.Append ("[").Append (x).Append ("] ");
							debug.Append (varList [x]).Append (" => ");
							debug.Append (values [varList [x]]).Append (" / ").Append (test.Groups [x + 1].Value).Append ("; ");
						}
						return debug.Append(" }").ToString ();
					}));
				
					// The result is also cached here. For changer recognizers, values already
					// holds the changer's option value, which was set after the captured values
					// and so replaces any captured value of the same name.
					DynamicRecognition result = new DynamicRecognition() { ConfigReference = this, Values = values };
					cache [uri0] = new WeakReference(result);
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// Turns one placeholder match into regex text. A non-null varList means capture mode: the
		/// field name is appended so that check can map the group back to it.
		/// </summary>
		private string ExpandFieldTypes (Match m, List<string> varList, CiTable<string> Conf) 
		{
			AppConfig.commonLogger.log("dialog-fields-expand", "Expanding " + m.Groups [0].Value + " (" + m.Groups [2].Value + ")");

			string fieldName = m.Groups [2].Value;
			// Anything after a ',' in the placeholder is ignored when taking the name.
			if (fieldName.Contains (','))
				fieldName = fieldName.Substring(0, fieldName.IndexOf (','));

			// Auto.DatabaseType expands to a fixed capturing group that matches "TM" or "TB".
			if (fieldName.Equals ("Auto.DatabaseType", StringComparison.CurrentCultureIgnoreCase))
				return "(T[MB])";
			
			// Remove "Field." from the name
			fieldName = fieldName.Substring(6);

			DialogField fieldDest = null;
			fieldDest = fieldByName (fieldName);

			if (varList != null)
				varList.Add (fieldName);

			// A name that is not among the dialog's fields falls back to a changer type taken from
			// Changers.Field.<name>.Type.
			if (fieldDest == null) {
				string type = Conf ["Changers.Field." + fieldName + ".Type"];
				if ((type != null) && (type.Length > 0))
					return DialogFieldOther.ToRegex (type, fieldName, this.Mandatory.Contains (fieldName), (varList != null), m);
			}

			// The default is a lazy any-text group that requires at least one character when the
			// field is mandatory; for example, mandatory in capture mode gives (.+?) and optional
			// non-capturing gives (?:.*?).
			if (fieldDest == null)
				return this.Mandatory.Contains (fieldName) ?
					((varList == null) ? "(?:.+?)" : "(.+?)")
					: ((varList == null) ? "(?:.*?)" : "(.*?)");
			else 
				return fieldDest.ToRegex (this.Mandatory.Contains (fieldName), (varList != null), m);
		} 

		// Creation service restrictions logic
		private bool CheckCreationAllowed(CiTable<string> Conf, string name, string param)
		{
			// Specific param restrictions
			if (param != null && Conf[name+".CreationService." + param + ".Restricted"] != null
				&& Conf[name+".CreationService." + param + ".Restricted"].Length > 0) {
				// Precedence runs: this dialog's per-parameter restriction, the Common
				// per-parameter one, this dialog's general one, then the Common general one. The
				// first non-empty key decides through IsAllowedForCurrent; with none set, creation
				// is allowed.
				AppConfig.commonLogger.log ("config", "Checking whenever " + name + " creation service for " + param + " has restriction: " + Conf[name+".CreationService." + param + ".Restricted"]);
				return DatabaseProviderConfig.IsAllowedForCurrent (Conf[name+".CreationService." + param + ".Restricted"]);
			} else if (param != null && Conf["Common.CreationService." + param + ".Restricted"] != null
				&& Conf["Common.CreationService." + param + ".Restricted"].Length > 0) {
				AppConfig.commonLogger.log ("config", "Checking whenever common creation service has restriction: " + Conf["Common.CreationService." + param + ".Restricted"]);
				return DatabaseProviderConfig.IsAllowedForCurrent(Conf["Common.CreationService." + param + ".Restricted"]);
			} else

			// General restrictions
			if (Conf[name + ".CreationService.Restricted"] != null
				&& Conf[name + ".CreationService.Restricted"].Length > 0) {
				AppConfig.commonLogger.log ("config", "Checking whenever " + name + " creation service has restriction: " + Conf[name+".CreationService.Restricted"]);
				return DatabaseProviderConfig.IsAllowedForCurrent(Conf[name + ".CreationService.Restricted"]);
			} else if (Conf["Common.CreationService.Restricted"] != null
				&& Conf["Common.CreationService.Restricted"].Length > 0) {
				AppConfig.commonLogger.log ("config", "Checking whenever common creation service has restriction: " + Conf["Common.CreationService.Restricted"]);
				return DatabaseProviderConfig.IsAllowedForCurrent(Conf["Common.CreationService.Restricted"]);
			} else

			// Allowed in general...
			return true;
		}

		/// <summary>
		/// Re-evaluates creation-service settings for a changed field value, using that value as
		/// the restriction parameter.
		/// </summary>
		public override void Reconfigure(CiTable<string> Conf, string fieldName, string newValue)
		{
			base.Reconfigure(Conf, fieldName, newValue);
			// When creation is denied here the URL is cleared, whereas the constructor simply
			// leaves it unset.
			bool allowed = CheckCreationAllowed (Conf, Name, newValue);
			if (allowed)
				CreationServiceUrl = Reconfigure (Conf, fieldName, newValue, "CreationService.Url");
			else
				CreationServiceUrl = null;

			ShortInstanceName = Reconfigure (Conf, fieldName, newValue, "ShortInstanceName");
			LongInstanceName = Reconfigure (Conf, fieldName, newValue, "LongInstanceName");
			// A value-specific Extra_<value> dialog ('-' written as '_') is preferred over the
			// generic one; when neither is present, the previous dialog is kept.
			if (Conf [Name + ".creationService.Extra_" + newValue.Replace ('-', '_') + ".Title"] != null)
				CreationServiceExtraDialog = new DialogConfigDynamicObject (Name + ".creationService.Extra_" + newValue.Replace ('-', '_'), Conf);
			else if (Conf [Name + ".creationService.Extra.Title"] != null)
				CreationServiceExtraDialog = new DialogConfigDynamicObject (Name + ".creationService.Extra", Conf);
		}
	}
}
