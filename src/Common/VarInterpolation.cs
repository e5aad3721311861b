/*
 * Expands ${...} expressions inside strings and turns a set of input properties into validated
 * key/value pairs for a database. Vars_Interpolation finds each expression with Regex_Variables
 * and hands the match to Evaluate, which resolves the name from the caller's property map, then
 * from built-in standard variables, then from the shared field specification, recursing into that
 * field's own expression before applying split, substring, format, type-check and fallback
 * clauses. Missing names and failed split, substring or type checks are not thrown but left in the
 * text as ##[...]## markers, which Regex_Error later recognises. PROPERTIES_TO_DATABASE fixes the
 * field order through Order and ExcludedFields, then runs ParseProperty on each field, which
 * applies the _Nullable_, _Valid_, _Exclude_, _Instead_, _Error_ and _Missing rules and writes
 * each result back into the property map so later fields see it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections;

// Intepreter for string expressions

namespace StudioPlugin.TranslationProvider.Common {
    /// <summary>
    /// Class for interpolating expressions (very similar to ANT variables). Main public method Vars_Interpolation.
    /// Because field values are themselves expressions, referencing properties, we use a 'properties map' and a field specification.
    /// Variables/properties spec:
    /// ${<Field>}
    ///       <VarName>  =  [\w\.]+  (several names separated by ',' are tried in order)
    ///       E.g. ${Editor.Provider} ${Product.Name} ${File.Name}
    /// Standard variables/properties spec
    ///  ${Temp.UserDir} ${Temp.NewFile} ${Temp.NewDir}
    ///  ${Temp.RandFile.Name}
    ///  ${DateTime.dd/MM/yyyy}  --- Anything accepted by DateTime ToString function
    ///  ${Environment.*} -- ${Environment.UserName} { Environment.UserDomainName/.MachineName/.HostName/.IP/.Process.Id }
    ///            ${Environment.Var.*} -- ${Environment.Var.Desktop} (%Desktop%)
    ///            ${Environment.Var.User.*} ${Environment.Var.Machine.*} ${Environment.Var.Process.*}
    ///  ${Definition.*} -- expression taken from the Definitions section of the common ini file
    /// 
    /// Filters are splitting and substring clauses.
    /// ${Language.English|_|1:0,1} -> 'K'  "Language.English.split('_')[1].substring(0,1)"  {Language.English=United_Kingdom}
    ///       <SplitClause>  = '|' Separators '|' Integer
    ///       <SubstringClause> = ':' Integer + ((',' | '..') Integer)?  <-- ',' gives a length, '..' an end; negative numbers count from the end
    /// 
    /// Formatting: 
    ///       <FormatClause>  = '!' ('i'|'f'|'s') + Format
    /// Type checks:
    ///       ${@Name#Var} checks the value against _Valid_Name; ${/regex/#Var} checks the value against a regex
    /// Alternatives:
    ///       ${Var;Other} evaluates Other when Var fails or is empty
    /// Whole expression filter:
    ///       expression~~s/regex/replacement/i
    /// 
    /// Field specification and constraints. Values can contain variables or complex expressions
    /// _Valid_<Field>: typing constraints for determinig whether an evaluated field is correct
    /// _Missing: what to do when there are missing fields (#Empty,#Cancel,message with ${err})
    /// _Missing_<VARNAME>: when a specific field is missing or wrong (if not defined, _Missing applies)
    /// _Nullable_<Field> Flag string: I when a null/empty value it won't be included in database
    ///                                 G when a null/empty value it is included as empty
    /// _Exclude_<Field>: ignore input when equal to value
    /// _Instead_<Field>: fields (optionally Field=Spec) to parse instead when the value contains an error
    /// _Error_<Field>: #Cancel to skip the field when its value contains an error
    /// _Strict: how to check value keys (case, order)
    ///
    /// Standard fields
    /// _Others: where to place the rest of unnamed fields (Before|After #First|#Last|name|position)
    /// _Order: how to order the variables when sending it to database
    /// _Exclude: fields to exclude
    /// 
    /// </summary>
	public partial class VarInterpolation {
	
		// Variables and their optional filters-formatters in ANT style: ${propname|filters|substring} - Message boxes
		public static readonly Regex Regex_Variables = new Regex(@"\$\{(?:((?:\@\w+)|(?:\/.+?\/))\#)?([\w\.,]+?)(?:\|([^\|]+)\|([\+\-]?\d+))?(?:\:([\+\-]?\d+)(?:(,|\.\.)([\+\-]?\d+))?)?(?:\!([ifs])([\+\-\d\.\,\:\s\w]+))?(\;[^\}]+)?\}");
		public const int POS_VARTYPE = 1; 
		public const int POS_VARNAME = 2; public const int POS_SPLIT_SEPARATORS = 3; public const int POS_SPLIT_ID = 4; 
		public const int POS_SUBSTR_START = 5; public const int POS_SUBSTR_SYMBOL = 6; public const int POS_SUBSTR_END = 7;
		public const int POS_FORMAT_CODE = 8; public const int POS_FORMAT_VAL = 9; public const int POS_NEXT_VAR = 10;

		/// <summary>
		/// Matches ##[...]## markers built from a name with optional split, substring or '&gt;&gt;'
		/// failed-value tails, the forms Evaluate and ParseProperty leave in place of a value that
		/// could not be produced; ParseProperty uses it to find and replace them.
		/// </summary>
		public static readonly Regex Regex_Error = new Regex(@"\#\#\[(?:((?:\@\w+)|(?:\/.+?\/))\#)?([\w\.,]+?)(?:\|([^\|]+)\|([\+\-]?\d+))?(?:\:([\+\-]?\d+)(?:(,|\.\.)([\+\-]?\d+))?)?(?:>>.+?)?\]\#\#");
        protected readonly ILogger logger;
        /// <summary>
        /// Shared by every lookup: ordinary entries hold expressions for named fields, and entries
        /// starting with '_' hold the rules read by ParseProperty, Order and ExcludedFields.
        /// </summary>
        protected readonly CiTable<string> fieldsSpec;
            
        public VarInterpolation(ILogger logger, CiTable<string> fieldsSpec) {
            this.logger = logger;
            // A null specification is replaced by an empty table, so every method can index
            // fieldsSpec without a null check.
            this.fieldsSpec = (fieldsSpec == null) ? new CiTable<string>() : fieldsSpec;
        }

        /// <summary>
        /// Exposes the live table rather than a copy; Simplify passes it to Evaluate as the
        /// property map.
        /// </summary>
        public CiTable<string> Fields { get { return fieldsSpec; } }

        // Remove unnecessary variable specification
        public void Simplify(string prefix) {
            // Changes are gathered in newspec and written back after the loop, because assigning
            // into fieldsSpec while enumerating its Keys would change the collection under
            // enumeration.
            CiTable<string> newspec = new CiTable<string>();
            foreach(string k in fieldsSpec.Keys) {
                // Matches only plain references whose name begins with prefix, with optional '#',
                // split and substring clauses but no format, type or fallback; prefix is inserted
                // as regex text, so its metacharacters keep their regex meaning.
                string spec = @"\$\{(\#)?(" + prefix + @"[\w\.]+?)(?:\|([^\|]+)\|([\+\-]?\d+))?(?:\:([\+\-]?\d+)(?:(,|\.\.)([\+\-]?\d+))?)?\}";
                // Each reference is evaluated with Fields itself as the property map, so a name
                // that is another field is replaced by that field's raw spec text, and a name
                // found nowhere becomes a ##[name]## marker. Example: with A = '${B}-x' and B =
                // 'q', Simplify("B") turns A into 'q-x'.
                spec = Regex.Replace(fieldsSpec[k], spec, m => Evaluate(m,Fields), RegexOptions.IgnoreCase);
                // Only entries whose text actually changed are logged and rewritten.
                if (!spec.Equals(fieldsSpec[k])) {
                    logger.log("var-value","Simplified specification for "+k+": \n\tBefore: " +fieldsSpec[k]+"\n\tAfter: "+spec);
                    newspec[k] = spec;
                }
            }
            foreach(string k in newspec.Keys) fieldsSpec[k] = newspec[k];
        }
        
        //$${Temp.UserDir} ${Temp.NewFile} ${Temp.NewDir} ${Temp.RandFile.Name} ${DateTime.dd/MM/yyyy}
        //       ${Environment.UserName} { Environment.UserDomainName/.MachineName/.HostName }
        //       ${Environment.Var.*} -- ${Environment.Var.Desktop} (%Desktop%)
        //       ${Environment.Var.User.*} ${Environment.Var.Machine.*} ${Environment.Var.Process.*}
        public virtual string GetStandardVariable(string name) {
            // Each comparison here ignores case except the DateTime. prefix and Environment.IP; a
            // null return for an unrecognised name tells Evaluate to try the field specification
            // next.
            if (name.StartsWith("Temp",StringComparison.CurrentCultureIgnoreCase)) {
                if (name.Equals("Temp.UserDir",StringComparison.CurrentCultureIgnoreCase)) return System.IO.Path.GetTempPath();
                // Creates an empty, uniquely named file on disk and returns its path, so every
                // evaluation of this name adds a new file.
                if (name.Equals("Temp.NewFile",StringComparison.CurrentCultureIgnoreCase)) return System.IO.Path.GetTempFileName();
                if (name.Equals("Temp.NewDir",StringComparison.CurrentCultureIgnoreCase)) {
                    // A fresh temporary file name supplies a unique path; the file is deleted and
                    // a directory is created at that same path.
                    string d = System.IO.Path.GetTempFileName();
                    System.IO.File.Delete(d); System.IO.Directory.CreateDirectory(d);
                    return d;
                }
                // Only a random name is returned; no file is created.
                if (name.Equals("Temp.RandFile.Name",StringComparison.CurrentCultureIgnoreCase)) return System.IO.Path.GetRandomFileName();
            }
            
            // Everything after the nine characters of 'DateTime.' is a format string for the
            // current time, so 'DateTime.yyyy' yields the four-digit year.
            if (name.StartsWith("DateTime.")) return System.DateTime.Now.ToString(name.Substring(9));
            
            if (name.StartsWith("Environment",StringComparison.CurrentCultureIgnoreCase)) {
                if (name.Equals("Environment.UserName",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.UserName;
                if (name.Equals("Environment.UserDomainName",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.UserDomainName;
                if (name.Equals("Environment.MachineName",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.MachineName;
                if (name.Equals("Environment.HostName",StringComparison.CurrentCultureIgnoreCase)) return System.Net.Dns.GetHostName();
                // Returns the first address listed for this host, which may belong to any address
                // family.
                if (name.Equals("Environment.IP")) return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
                // The User., Machine. and Process. forms are tested before the bare
                // Environment.Var. form because that prefix also matches them;
                // 'Environment.Var.User.TEMP' reads TEMP from the user scope, while the bare form
                // reads through the current process environment.
                if (name.StartsWith("Environment.Var.User.",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.GetEnvironmentVariable(name.Substring("Environment.Var.User.".Length),EnvironmentVariableTarget.User);
                if (name.StartsWith("Environment.Var.Machine.",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.GetEnvironmentVariable(name.Substring("Environment.Var.Machine.".Length),EnvironmentVariableTarget.Machine);
                if (name.StartsWith("Environment.Var.Process.",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.GetEnvironmentVariable(name.Substring("Environment.Var.Process.".Length),EnvironmentVariableTarget.Process);
                if (name.StartsWith("Environment.Var.",StringComparison.CurrentCultureIgnoreCase)) return System.Environment.GetEnvironmentVariable(name.Substring("Environment.Var.".Length));
                if (name.StartsWith("Environment.Process.Id",StringComparison.CurrentCultureIgnoreCase)) return System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            }
            
            // Reads the named entry from the Definitions section of the common ini file and
            // interpolates it with an empty property map, so references inside it resolve only to
            // standard variables or fields of this specification.
            if (name.StartsWith("Definition.",StringComparison.CurrentCultureIgnoreCase)) return Vars_Interpolation(AppConfig.COMMON_INI_FILE["Definitions"][name.Substring("Definition.".Length)],new CiTable<string>());
            
            return null;
        }

		/// <summary>
		/// Turn an expression into another based in a properties map and a function spec.
		/// </summary>
		public string Vars_Interpolation(string expression, CiTable<string> propMap, HashSet<string> variables = null) {
			// A null expression yields an empty string; text without '$' is returned untouched,
			// which also skips any '~~' filter it holds.
			if (expression==null) return "";
			if (!expression.Contains("$")) return expression;
            // Set only when a well-formed '~~s/.../.../' clause follows the expression; it is
            // applied to the whole interpolated result.
            Func<string,string> groupFilter = null;

            // Filtering
            if (expression.Contains("~~")) {
                // Everything after the first '~~' is the filter and is interpolated first, so it
                // may itself contain variables; the expression keeps only the text before it.
                string filter = Vars_Interpolation(expression.Substring(expression.IndexOf("~~")+2),propMap,variables);
                expression = expression.Substring(0,expression.IndexOf("~~"));
                logger.log("var-expression","Filtering "+expression+" by "+filter);
                // The lazy groups end at the first '/' after each part, so neither the pattern nor
                // the replacement can contain '/'; a filter not in this form is ignored. Example:
                // '${Country}~~s/_/ /' with Country = 'United_Kingdom' gives 'United Kingdom',
                // since Regex.Replace changes every occurrence.
                Match groupmatch=Regex.Match(filter,@"s/(.+?)/(.*?)/(i?)");
                if (groupmatch.Success) {
                    if (groupmatch.Groups[3].Length==0) groupFilter = st => Regex.Replace(st, groupmatch.Groups[1].Value, groupmatch.Groups[2].Value);
                    else groupFilter = st => Regex.Replace(st, groupmatch.Groups[1].Value, groupmatch.Groups[2].Value,RegexOptions.IgnoreCase);
                }
            } else logger.log("var-expression","Calculating value for "+expression);
            
            // Interpolation
            string ret = Regex_Variables.Replace(expression, match => Evaluate(match,propMap,variables));
			
			// A '##[' in the result means at least one reference failed and was left as a marker.
			if (ret.Contains("##[")) logger.log("var-errors","Error during evaluation of "+expression+" : "+ret);
			else logger.log("var-value","Interpolated value for "+expression+" = "+ret);
            
            // The filter runs after interpolation, so it also sees and can rewrite error markers.
            if (groupFilter!=null) { 
                ret = groupFilter(ret);
                logger.log("var-value","After filtering: "+ret);
            }

			return ret;
		}

		/// <summary>
		/// Produces the replacement for one Regex_Variables match: it resolves the first usable
		/// name, applies split, substring and format clauses in that order, then the type check,
		/// and finally tries the ';' alternative if the result is blank or an error. The result is
		/// never null, because a name found nowhere becomes a ##[name]## marker.
		/// </summary>
		internal string Evaluate(Match match,CiTable<string> propMap,HashSet<string> variables = null) {
			string varValue = null;
            logger.log("var-expression-detailed","Evaluating "+match.Groups[0].Value);
            for(int i=0;i<=POS_NEXT_VAR;i++) logger.log("var-matches","Match "+i+" = "+match.Groups[i].Value);
			// Names separated by ',' are tried left to right and the first value that is non-null
			// and not a marker wins. An empty name, as in '${A,}', stops with an empty string,
			// giving '' as the default when A fails.
			foreach(string prop in match.Groups[POS_VARNAME].Value.Split(',')) {
				if (prop.Equals("")) {varValue="";break;}
				varValue = propMap[prop];
				if (varValue==null) varValue = GetStandardVariable(prop);
				// A specification field is expanded recursively; the variables set holds the
				// fields currently being expanded, so a field that reaches itself again yields a
				// ##[Recursive:name]## marker instead of looping forever. The name is removed
				// afterwards so sibling references may expand it again.
				if (varValue==null) if (fieldsSpec[prop] != null) {
                    if (variables==null) variables=new HashSet<string>();
                    if (variables.Contains(prop)) varValue = "##[Recursive:"+prop+"]##";
                    else {
                        variables.Add(prop);
                        varValue = Vars_Interpolation(fieldsSpec[prop],propMap,variables);
                        variables.Remove(prop);
                    }
                }
				logger.log("var-value-detailed","Value of "+prop+" = '"+varValue+"'");
				if (varValue!=null && (!varValue.StartsWith("##["))) {
                    break;                        
                } 
                // A name found nowhere becomes a marker and the loop moves on; if every name
                // fails, the last marker remains.
                if (varValue==null) varValue="##["+prop+"]##"; 
                // The EndsWith test singles out the last name of the list, so the message is
                // logged only when all names failed and there is no ';' alternative.
                if ((match.Groups[POS_NEXT_VAR].Value.Length<1) && (match.Groups[POS_VARNAME].Value.EndsWith(prop)))
                    logger.log("var-errors-detailed","In expression "+match.Groups[POS_VARNAME].Value+" none of the variables was found");
            }
			
			// Filters and formatting are skipped for markers, so error text is never split or
			// formatted.
			if (!varValue.StartsWith("##[")) {
                // Filters
                if (match.Groups[POS_SPLIT_SEPARATORS].Length>0) {
                    // Each separator character splits independently, and a negative index counts
                    // from the end. Example: 'United_Kingdom' with '|_|1' or '|_|-1' gives tokens
                    // [United, Kingdom] and selects 'Kingdom'.
                    string[] tokens = varValue.Split(match.Groups[POS_SPLIT_SEPARATORS].Value.ToCharArray());
                    int index = int.Parse(match.Groups[POS_SPLIT_ID].Value);
                    if (index < 0) index += tokens.Length;
                    try { varValue = tokens[index]; }
                    catch { varValue = "##["+match.Groups[POS_VARNAME].Value+"|"+match.Groups[POS_SPLIT_SEPARATORS].Value+"|"+match.Groups[POS_SPLIT_ID].Value+"]##"; }
                    // A value that contains none of the separators counts as a failure even when
                    // the index is 0 or -1.
                    if (tokens.Length==1) varValue = "##["+match.Groups[POS_VARNAME].Value+"|"+match.Groups[POS_SPLIT_SEPARATORS].Value+"|"+match.Groups[POS_SPLIT_ID].Value+"]##";
				}
                
                // Substring
                if (match.Groups[POS_SUBSTR_START].Length > 0 ) {
                    // Start is made absolute first; a ',' end is a length and a '..' end is an
                    // exclusive end index turned into a length by subtracting start, and a
                    // negative result then counts back from the value length. With 'Kingdom':
                    // ':0,1' gives 'K', ':1..3' gives length 2 and 'in', ':-3' gives 'dom',
                    // ':0,-1' gives length 6 and 'Kingdo'.
                    int start = int.Parse(match.Groups[POS_SUBSTR_START].Value);
                    if (start < 0) start += varValue.Length;
                    if (match.Groups[POS_SUBSTR_END].Length > 0) {
                        int end = int.Parse(match.Groups[POS_SUBSTR_END].Value);
                        if (match.Groups[POS_SUBSTR_SYMBOL].Value.Equals("..")) end -= start;
                        if (end < 0) end += varValue.Length;
                        // Out-of-range positions make Substring throw, and the catch turns that
                        // into a marker holding the name, value and positions.
                        try { varValue = varValue.Substring(start,end); }
                        catch { varValue = "##["+match.Groups[POS_VARNAME].Value+"="+varValue+":"+start+","+end+"]##"; }
                    } else try { varValue = varValue.Substring(start); }
                        catch { varValue = "##["+match.Groups[POS_VARNAME].Value+"="+varValue+":"+start+"]##"; }
                }
				
                if (match.Groups[POS_FORMAT_CODE].Length > 0) {
                    string remainingFormat;
                    int addToInt,p;
                    string numFormat;
                    double val;
                    char numSeparator;
                    // Regex_Variables admits only the lower-case letters i, f and s here, choosing
                    // integer, floating-point or string formatting.
                    switch (match.Groups[POS_FORMAT_CODE].Value[0]) {
                        case 'I': case 'i':
                            remainingFormat = match.Groups[POS_FORMAT_VAL].Value;
                            // A leading signed number is added to the integer value, and any text
                            // from ':' on becomes the composite format. Example: value '7' with
                            // '!i+1:000' becomes 8 and then '008'. A value that is not an integer
                            // makes int.Parse throw out of Evaluate.
                            if (remainingFormat.StartsWith("+") || remainingFormat.StartsWith("-")) {
                                p = remainingFormat.IndexOf(":");
                                if (p==-1) {addToInt=int.Parse(remainingFormat); remainingFormat="";}
                                else {addToInt=int.Parse(remainingFormat.Substring(0,p));remainingFormat=remainingFormat.Substring(p);}
                                varValue = (int.Parse(varValue)+addToInt).ToString();
                            }
                            if (remainingFormat.Length>0) varValue = string.Format("{0"+remainingFormat+"}", (int.Parse(varValue)));
                            break;
                            case 'F': case 'f':
                            // After the first character is dropped, the next one picks the input
                            // culture ('l' parses with the current culture, anything else
                            // invariant) and the one after picks the output culture ('i'
                            // invariant, anything else current); the rest is the numeric format.
                            // Example: '3.14159' with '!f:ii0.00' gives '3.14'.
                            numFormat = match.Groups[POS_FORMAT_VAL].Value.Substring(1);
                            if (numFormat.StartsWith("l",StringComparison.CurrentCultureIgnoreCase))
                                val = double.Parse(varValue, System.Globalization.CultureInfo.CurrentCulture);
                            else val = double.Parse(varValue, System.Globalization.CultureInfo.InvariantCulture);
                            numSeparator = numFormat[1]; numFormat=numFormat.Substring(2);
                            if (numSeparator=='i' || numSeparator=='I')
                                varValue = string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0:"+numFormat+"}",val);
                            else varValue = string.Format("{0:"+numFormat+"}",val);
                            break;
                            case 'S': case 's':
                            remainingFormat = match.Groups[POS_FORMAT_VAL].Value+"";
                            // Case suffixes are peeled from the end in this fixed order, each
                            // removing text back to its last ':'; whatever remains is used as a
                            // composite format. Example: 'ab' with '!s,-5:UC' becomes 'AB' and
                            // then 'AB   ' padded to width 5.
                            if (remainingFormat.EndsWith(":UC",StringComparison.CurrentCultureIgnoreCase)) {
                                varValue = varValue.ToUpper(); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.EndsWith(":LC",StringComparison.CurrentCultureIgnoreCase)) {
                                varValue = varValue.ToLower(); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.EndsWith(":U1",StringComparison.CurrentCultureIgnoreCase)) {
                                // U1 and L1 change only the first character, while U1L and L1U
                                // also force the rest to the opposite case; an empty value stays
                                // empty but the suffix is still removed.
                                if (varValue.Length>0) varValue=varValue.Substring(0,1).ToUpper()+varValue.Substring(1); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.EndsWith(":L1",StringComparison.CurrentCultureIgnoreCase)) {
                                if (varValue.Length>0) varValue=varValue.Substring(0,1).ToLower()+varValue.Substring(1); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.EndsWith(":U1L",StringComparison.CurrentCultureIgnoreCase)) {
                                if (varValue.Length>0) varValue=varValue.Substring(0,1).ToUpper()+varValue.Substring(1).ToLower(); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.EndsWith(":L1U",StringComparison.CurrentCultureIgnoreCase)) {
                                if (varValue.Length>0) varValue=varValue.Substring(0,1).ToLower()+varValue.Substring(1).ToUpper(); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            // ':id' is found anywhere, not only at the end, and makes an
                            // identifier by trimming and replacing spaces and hyphens with '_', so
                            // ' my file-name ' becomes 'my_file_name'.
                            if (remainingFormat.ToLower().Contains(":id")) {
                                varValue = varValue.Trim().Replace(' ','_').Replace('-','_'); remainingFormat=remainingFormat.Substring(0,remainingFormat.LastIndexOf(':'));
                            }
                            if (remainingFormat.Length>0) varValue = string.Format("{0"+remainingFormat+"}", varValue);
                            break;
                    }
                }
			}
            
            // Type check: authorized list or regexp
            if (match.Groups[POS_VARTYPE].Length>0) {
                string spec = match.Groups[POS_VARTYPE].Value;
                string backupValue = match.Groups[0].Value;
                // backupValue is the variable part of the expression, found by skipping '${', the
                // type spec and '#' and cutting at ';' or '}'. Example:
                // '${@Lang#Language.English|_|1}' gives 'Language.English|_|1'.
                backupValue = backupValue.Substring(spec.Length+3); 
                if (backupValue.Contains(";")) backupValue=backupValue.Substring(0,backupValue.IndexOf(';'));
                    else backupValue=backupValue.Substring(0,backupValue.IndexOf('}'));
                if (spec.StartsWith("@")) {
                    // '@Name' reads its rule from _Valid_Name, interpolating it when it contains
                    // variables; a missing or empty rule means no check. A failure yields
                    // '##[@Name#expr>>value]##', the form Regex_Error accepts through its '>>'
                    // tail.
                    spec = fieldsSpec["_Valid_"+spec.Substring(1)];
                    if (spec!=null && spec.Length>0) {
                        if (spec.Contains("$")) spec = Vars_Interpolation(spec,propMap);
                        if (!validate(backupValue, varValue, spec)) varValue = "##["+match.Groups[POS_VARTYPE].Value+"#"+backupValue+">>"+varValue+"]##";
                    }
                } else if (spec.StartsWith("/")) {
                    // Every '/' is removed, so the pattern cannot contain one, and IsMatch
                    // succeeds on a match anywhere in the value unless the pattern anchors itself.
                    spec = spec.Replace("/","");
                    if (!new Regex(spec).IsMatch(varValue)) varValue = "##["+match.Groups[POS_VARTYPE].Value+"#"+backupValue+">>"+varValue+"]##";
                }
            }

            // Null, whitespace-only or marker results switch to the ';' alternative when one is
            // present.
            if (((varValue==null) || (varValue.Trim().Length==0)) || varValue.StartsWith("##[")) {
                if (match.Groups[POS_NEXT_VAR].Value.Length>1) {
                    // match0 is used only for the log message.
                    string match0 = match.Groups[0].Value.Substring(2);
                    // The alternative is everything after the first ';', so '${A;B;C}' is
                    // re-evaluated as '${B;C}' and alternatives chain left to right; the same type
                    // spec is prefixed so the alternative is checked the same way, and the
                    // recursive call starts a new variables set.
                    string or = match.Groups[POS_NEXT_VAR].Value.Substring(1);
                    match0 = match0.Substring(0,match0.IndexOf(';'));
                    if (match.Groups[POS_VARTYPE].Length>0)
                        or = match.Groups[POS_VARTYPE].Value+"#"+or;
                    logger.log("var-expression-detailed","Could not evaluate "+match0+", trying "+or);
                    Match m = Regex_Variables.Match("${"+or+"}");
                    // If the rebuilt text is not a valid expression, the current marker or blank
                    // value is returned.
                    if (m.Success) return Evaluate(m, propMap, null);
                    else logger.log("var-errors-detailed","${"+or+"} does not seem to work as a valid variable expression");
                }
            }
            
			return varValue;
		}

		/// <summary>
		/// Returns whether val passes a rule string; a rule type not recognised below always fails.
		/// A trailing ':N' is a maximum length checked first and then stripped, so 'list:EN FR
		/// DE:2' accepts only those listed values of at most two characters.
		/// </summary>
		public bool validate(string name,string val, string type) {
            if (Regex.IsMatch(type,@":(\d+)\s*$")) {
                Match m = Regex.Match(type,@":(\d+)\s*$");
                int max = int.Parse(m.Groups[1].Value);
                type = type.Substring(0,type.LastIndexOf(":"));
                if (val.Length>max) {
                    logger.log("var-value-detailed","Checking "+name+" = "+val+" against "+type+" : too long value ("+val.Length+")");
                    return false;
                }
            }
            bool matches = false;
			if (type.StartsWith("list:")) {
                // Space-separated values compared exactly and case-sensitively.
                foreach(string op in type.Substring(5).Split(' ')) if (op.Equals(val)) matches = true;
			} else if (type.StartsWith("map:")) {
                // '|'-separated 'key==label' pairs; only the key before '==' is compared with the
                // value.
                foreach(string pair in type.Substring(4).Split('|')) if (pair.Substring(0,pair.IndexOf("==")).Equals(val)) matches = true;
			} else if (type.StartsWith("int",StringComparison.CurrentCultureIgnoreCase)) {
                // Any text int.Parse accepts passes, including a sign and surrounding whitespace.
                try {int.Parse(val);matches=true;} catch {}
			} else if (type.StartsWith("string =~ ",StringComparison.CurrentCultureIgnoreCase)) {
                // The regex is not anchored, so a match anywhere in the value passes.
                matches = (new Regex(type.Substring("string =~ ".Length).Trim()).IsMatch(val));
			} else if (type.StartsWith("string @@ ",StringComparison.CurrentCultureIgnoreCase)) {
                // Picture patterns are converted by FieldTypeToRegex, whose result is unanchored
                // as well.
                matches = (new Regex(FieldTypeToRegex(type.Substring("string @@ ".Length))).IsMatch(val));
			} else if (type.StartsWith("bool",StringComparison.CurrentCultureIgnoreCase)) {
                matches = ("true".Equals(val,StringComparison.CurrentCultureIgnoreCase) || ("false".Equals(val,StringComparison.CurrentCultureIgnoreCase)));
            }
            logger.log("var-value-detailed","Checking "+name+" = "+val+" against "+type+" : "+matches);
            return matches;
		}

		/// <summary>
		/// Turns a field type into a regex fragment wrapped in one capturing group; any type not
		/// handled below becomes the lazy catch-all '(.*?)'.
		/// </summary>
		public static string FieldTypeToRegex(string type) {
			if (type.StartsWith("int",StringComparison.CurrentCultureIgnoreCase)) {
                return "(\\d+)";
			} else if (type.StartsWith("string =~ ",StringComparison.CurrentCultureIgnoreCase)) {
                return "("+type.Substring("string =~ ".Length)+")";
			} else if (type.StartsWith("string @@ ",StringComparison.CurrentCultureIgnoreCase)) {
				string nf = type.Substring("string @@ ".Length);
				// In picture patterns '0' is a required digit, '9' an optional digit and '.' a
				// literal dot, while 'S', 'W', 'L' and 'U' stand for whitespace, word, lower-case
				// and upper-case characters.
				nf = nf.Replace("0","\\d").Replace("9","\\d?")
				   .Replace(".","\\.").Replace("+","[\\+\\-]").Replace("-","[\\+\\-]?");
				nf = nf.Replace("S","\\s").Replace("A","\\p{Letter}").Replace("W","\\w").Replace("L","\\p{Lower}").Replace("U","\\p{Upper}");
				// Runs of three or more required digits collapse into a counted form, each '\d'
				// being two characters, hence the division by 2: '0000' becomes '\d\d\d\d' and
				// then '\d{4}', so 'string @@ 0000' yields '(\d{4})'.
				nf = Regex.Replace(nf,@"(\\d){3,}",m1 => @"\d{"+(m1.Groups[0].Value.Length/2)+"}");
				return "("+nf+")";
			} else {
				return "(.*?)";
			}
		}

		public HashSet<string> ExcludedFields(IEnumerable<string> keys) {
                // Keys to leave out, compared without regard to case: entries of the
                // comma-separated _Exclude rule, plus every key starting with '_'.
                HashSet<string> excludeFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try {
                    // With no _Exclude rule the null value makes Split throw, and the empty catch
                    // moves straight on to the '_' rule.
                    foreach(string op in fieldsSpec["_Exclude"].Split(',')) 
                        if (op.Contains("*")) {
                            // '*' becomes '(.+)' and the rest of the entry is regex text without
                            // anchors, so 'Temp*' excludes any key containing 'Temp' followed by
                            // at least one character.
                            Regex rexp = new Regex(op.Replace("*","(.+)"),RegexOptions.IgnoreCase);
                            foreach(string k in keys) if (rexp.IsMatch(k)) excludeFields.Add(k);
                        } else {excludeFields.Add(op.ToLower());}
                    } catch {}
                foreach(string f in keys) if (f.StartsWith("_")) excludeFields.Add(f);
                return excludeFields;
        }

        // Order of fields: from user spec plus others not specified or pending (not processed like _Valid_ or _Missing_)
        public LinkedList<string> Order(IEnumerable<string> keys) {
            // With an _Order rule its comma-separated names come first, and _Others says where the
            // remaining keys go relative to an anchor: #First, #Last, a 0-based position or a
            // field name. Example: _Order 'A,B,C' with _Others 'Before B' places every other key
            // just before B.
            LinkedList<string> order = new LinkedList<string>();
            try {
                foreach(string op in fieldsSpec["_Order"].Split(',')) order.AddLast(op);
                // If _Others is absent, matching against null throws, this inner catch swallows
                // it, and only the _Order names are kept.
                try {
                    Match opRelation = Regex.Match(fieldsSpec["_Others"],@"(Before|After)\s+(\#First|\#Last|\w+|\d+)", RegexOptions.IgnoreCase);
                    LinkedListNode<string> relopNode;
                    if (opRelation.Groups[2].Value.EndsWith("#Last",StringComparison.CurrentCultureIgnoreCase)) relopNode=order.Last;
                        else if (opRelation.Groups[2].Value.EndsWith("#First",StringComparison.CurrentCultureIgnoreCase)) relopNode=order.First;
                        else {
                            try { 
                                int num = int.Parse(opRelation.Groups[2].Value);
                                // A position walks that many nodes from the first one, so 'After
                                // 0' anchors on the first name.
                                relopNode=order.First; while(num>0) {relopNode=relopNode.Next;num--;}
                            } catch {
                                string rel = opRelation.Groups[2].Value.ToLower();
                                // A name is compared without regard to case; if none matches, the
                                // walk stops on the last node.
                                relopNode=order.First; while (relopNode.Next!=null && !relopNode.Value.ToLower().Equals(rel)) relopNode=relopNode.Next;
                            }
                        }
                    HashSet<string> excludeFields = ExcludedFields(keys);
                    // Keys already listed in _Order or excluded are not added again.
                    foreach(string f in keys)
                        if (!order.Contains(f) && (!excludeFields.Contains(f.ToLower())))
                            if (opRelation.Groups[1].Value.EndsWith("Before",StringComparison.CurrentCultureIgnoreCase)) order.AddBefore(relopNode,f);
                            else order.AddAfter(relopNode,f);
                } catch {}
            } catch {
                // Without an _Order rule the null lookup throws and this branch runs instead: all
                // non-excluded keys in their given order, then specification fields not starting
                // with '_' that are not keys yet, so fields defined only by an expression are
                // evaluated too.
                HashSet<string> excludeFields = ExcludedFields(keys);
                foreach(string f in keys) if (!excludeFields.Contains(f.ToLower())) order.AddLast(f);
                foreach(string f in fieldsSpec.Keys) 
                    if (!excludeFields.Contains(f.ToLower()) && !f.StartsWith("_") && !order.Contains(f)) order.AddLast(f);
            }
            return order;
        }

        // Creation of _PROPERTIES for database, evaluating all expressions and checking restrictions
		public ICollection<KeyValuePair<string,string>> PROPERTIES_TO_DATABASE(CiTable<string> propMap) {
            // _Strict picks the result container: with 'order' a list that keeps evaluation order
            // and duplicates; otherwise 'case' selects a case-sensitive Dictionary and anything
            // else a CiTable, in which each result is assigned by key.
            ICollection<KeyValuePair<string,string>> res;
            // A missing _Strict is stored as an empty string in the shared specification, so the
            // checks below can call ToLower on it.
            if (fieldsSpec["_Strict"]==null) fieldsSpec["_Strict"]="";
            AddProperty addproperty;
			if (fieldsSpec["_Strict"].ToLower().Contains("order")) {
                var list=new List<KeyValuePair<string,string>>();
                res=list;
                // Underscores in keys become spaces before storing.
                addproperty = (string key, string val) => {list.Add(new KeyValuePair<string,string>(key.Replace("_"," "),val)); logger.log("props2db","Creating db property "+key+" => "+val);};
            } else {
                var hash = (fieldsSpec["_Strict"]!=null && fieldsSpec["_Strict"].ToLower().Contains("case") ? new Dictionary<string,string>() : (IDictionary<string,string>) new CiTable<string>());
				res=hash;
                addproperty = (string key, string val) => {hash[key.Replace("_"," ")] = val; logger.log("props2db","Creating db property "+key+" => "+val);};
            }
            
            // ParseProperty writes each result back into propMap, so fields evaluated later in
            // this order see the final values of earlier ones.
            LinkedList<string> fields2parse = Order(propMap.Keys);
            foreach (string f in fields2parse) ParseProperty(f,addproperty,propMap);

            return res;
        }
        protected delegate void AddProperty(string key, string val);
        
        /// <summary>
        /// Evaluates one field and passes the finished value to addproperty, or drops it. The raw
        /// value comes from propMap or, failing that, from the field's spec expression.
        /// </summary>
        protected void ParseProperty(string field, AddProperty addproperty, CiTable<string> propMap) {
            logger.log("var-order","Evaluating "+field+" (propMap = "+propMap[field]+",propSpec="+fieldsSpec[field]);
            string val = propMap[field];
            if (val==null) {
                try {val = fieldsSpec[field];}
                catch {}
            }
            HashSet<string> seen = new HashSet<string>(); // values already met: a value referring to itself stops the loop
            // Interpolation repeats so that a value whose expansion holds new references is
            // expanded in turn; a missing value becomes empty.
            if (val!=null) while (Regex_Variables.IsMatch(val) && seen.Add(val)) val = Vars_Interpolation(val,propMap);
            else val="";
            
            // An empty value is governed by _Nullable_<field>: 'G' stores it as empty and is
            // checked first, 'I' drops the field, and with neither flag the empty value reaches
            // the error handling below.
            if (val.Length==0) {
                string nullable = fieldsSpec["_Nullable_"+field];
                if (nullable==null) nullable="";
                if (nullable.Contains("G")) {
                    if (addproperty!=null) addproperty(field.Replace("_"," "),propMap[field] = val);
                    return;
                } else if (nullable.Contains("I")) {return;}
            }
            
            if (fieldsSpec["_Valid_"+field]!=null) {
                string spec = fieldsSpec["_Valid_"+field];
                if (spec.Contains("$")) spec = Vars_Interpolation(spec,propMap);
                // A failed _Valid_ rule replaces the whole value with a '##[field]##' marker,
                // which the error handling below treats like any missing reference.
                if (!validate(field,val, spec)) val = "##["+field+"]##";
            }
            
            if (fieldsSpec["_Exclude_"+field]!=null) {
                // The _Exclude_ value is interpolated and compared exactly and case-sensitively;
                // on equality the field is dropped.
                string exval = Vars_Interpolation(fieldsSpec["_Exclude_"+field],propMap);
				logger.log("var-errors-detailed","Exclude field "+field+" : compare "+exval+" with "+val);
                if (exval.Equals(val)) return;
            }
            
            // An empty value or a marker Regex_Error recognises starts recovery, tried in order:
            // _Instead_, then _Error_ '#Cancel', then the _Missing rules.
            Match m = Regex_Error.Match(val);
            if (val.Length==0 || m.Success) {
                string other = fieldsSpec["_Instead_"+field];
                if (other!=null && other.Length>0) {
                    logger.log("var-errors-detailed","Value for "+field+" contains an error, trying instead = "+other);
                    // _Instead_ works on a copy of the specification so its overrides do not leak
                    // into this instance.
                    CiTable<string> newFieldsSpec = new CiTable<string>();
                    foreach (KeyValuePair<string,string> kv in fieldsSpec) newFieldsSpec[kv.Key] = kv.Value;
                    foreach(string instead in other.Split(',')) if (instead.Contains("=")) {
                        string nField = instead.Substring(0,instead.IndexOf('='));
                        string nValue = instead.Substring(instead.IndexOf('=')+1);
                        // Each 'Field=Spec' item replaces that field's spec in the copy; if the
                        // copy already holds the same spec, ignoring case, the field is dropped,
                        // which stops an override from re-entering itself indefinitely.
                        if (nValue.Equals(newFieldsSpec[nField],StringComparison.CurrentCultureIgnoreCase)) return;
                        newFieldsSpec[nField] = nValue;
                    }
                    // Each listed field is then parsed by a new instance using the copy, sharing
                    // addproperty and propMap.
                    VarInterpolation newparse = new VarInterpolation(logger,newFieldsSpec);
                    foreach(string fields in other.Split(',')) if (fields.Contains("="))
                        newparse.ParseProperty(fields.Substring(0,fields.IndexOf('=')), addproperty, propMap);
                    else newparse.ParseProperty(fields, addproperty, propMap);
                    return;
                } else if ("#Cancel".Equals(fieldsSpec["_Error_"+field],StringComparison.CurrentCultureIgnoreCase)) {
                    return;
                } else {
                    // Markers are handled one at a time: the message comes from _Missing_<name>,
                    // then _Missing, then the default "'${err}'?". '#Empty' deletes the marker,
                    // '#Cancel' drops the field, and any other message replaces it with ${err}
                    // filled in. The search restarts after each change because positions shift.
                    // Example: 'Hi ##[User]##' with no rules becomes "Hi 'User'?".
                    while (m.Success) {
                        string error = fieldsSpec["_Missing_"+m.Groups[POS_VARNAME].Value];
                        if (error==null) error = fieldsSpec["_Missing"];
                        if (error==null) error = "'${err}'?";
                        if (error.StartsWith("#Empty",StringComparison.InvariantCultureIgnoreCase)) 
                            val = val.Substring(0,m.Index)+val.Substring(m.Index+m.Length);
                        else {
                            if (error.StartsWith("#Cancel",StringComparison.InvariantCultureIgnoreCase)) return;
                            // When the marker carries a split clause, ${err} shows it too, as in
                            // 'Language.English|_|1'.
                            if (m.Groups[POS_SPLIT_SEPARATORS].Value.Length>0) error=error.Replace("${err}",m.Groups[POS_VARNAME].Value+"|"+m.Groups[POS_SPLIT_SEPARATORS].Value+"|"+m.Groups[POS_SPLIT_ID].Value);
                            else error=error.Replace("${err}",m.Groups[POS_VARNAME].Value);
                            val = val.Substring(0,m.Index)+error+val.Substring(m.Index+m.Length);
                        }
                        m=Regex_Error.Match(val);
                    }
                }
            }
			// The value is also written back into propMap under the field name, making it visible
			// to fields parsed later.
			if (addproperty!=null)
                addproperty(field.Replace("_"," "),propMap[field] = val);
        }
    }
}
