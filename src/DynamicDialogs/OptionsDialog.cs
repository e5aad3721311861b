/*
 * Turns URI templates from a dialog configuration table into recognizers, matches incoming URIs
 * against them, and also supplies an abstract options form. buildRecognizerExpressions parses an
 * instance's main URI and its per-changer URIs through Build. It then multiplies the results by
 * substituting numbered alternative sub-patterns into server templates and query arguments. The
 * static recognize method tries each dynamic dialog instance in turn and caches the outcome per
 * Uri behind a WeakReference, including unrecognized URIs. A successful match fills a CiTable with
 * each field twice: under its bare name and under "Field." plus the name. OptionsDialog opens a
 * working copy of an instance configuration file in an editor.
 */
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace StudioPlugin.TranslationProvider.DynamicDialogs
{
    /// <summary>
    /// One parsed URI template: a scheme, server and port sub-expressions, per-query-argument
    /// sub-expressions, and fixed changer values that are copied into every match result.
    /// </summary>
    internal sealed class RecognizerExpression
    {
        private static readonly Regex URI_REGEX = new Regex(@"^([\w\-]+)://(.+?)(?::(.+?))?/(.+)");
        public String proto;
        public SubExpression server, port;
        /// <summary>
        /// Field name to fixed value; a value of the form "a==b" is split by Recognize into the
        /// Field. entry and the bare entry.
        /// </summary>
        public Dictionary<String, String> changers = new Dictionary<String, String>();
        /// <summary>
        /// Query-argument name to sub-expression. buildAltExpression shares this dictionary between
        /// an expression and its server-only alternates.
        /// </summary>
        public Dictionary<String, SubExpression> args;

        public string Name;

        /// <summary>
        /// Returns the main expression first when obj.Name + ".URI" parses, then the
        /// changer-specific ones, then every alternate expansion; an empty array is possible.
        /// </summary>
        internal static RecognizerExpression[] buildRecognizerExpressions(CiTable<String> Conf, DialogConfigDynamicInstance obj)
        {
            List<RecognizerExpression> Out = new List<RecognizerExpression>();

            RecognizerExpression mainExpr = RecognizerExpression.Build("/"+obj.Name, Conf[obj.Name + ".URI"], obj, Conf);
            if (mainExpr != null) Out.Add(mainExpr);

            // The changer type is looked up under "Changers.Field." first and "Common.Field."
            // second; a changer with neither key is skipped.
            foreach (String ch in (Conf["Changers.List"] ?? "").Split(','))
            {
                String type = Conf["Changers.Field." + ch + ".Type"];
                if (type == null) type = Conf["Common.Field." + ch + ".Type"];
                if (type == null) continue;
                // Strips a leading "changer " word and then a "restricted-" prefix. When no space
                // or dash exists, IndexOf returns -1 and Substring(0) keeps the whole string.
                if (type.StartsWith("changer", StringComparison.CurrentCultureIgnoreCase))
                    type = type.Substring(type.IndexOf(' ') + 1);
                if (type.Trim().StartsWith("restricted", StringComparison.CurrentCultureIgnoreCase))
                    type = type.Substring(type.IndexOf('-') + 1);
                // The alternation from ToRegex comes wrapped in one enclosing character at each
                // end, which the next two lines remove before the split.
                String[] patterns = DialogFieldOther.ToRegex(type, ch, true, true, VarInterpolation.Regex_Variables.Match("${Field." + ch + "}")).Split('|');
                patterns[0] = patterns[0].Substring(1);
                patterns[patterns.Length - 1] = patterns[patterns.Length - 1].Substring(0, patterns[patterns.Length - 1].Length - 1);
                // Values come from the text after the first ':' in the type and are paired by
                // index with the patterns, so both lists must have the same length.
                String[] values = type.Substring(type.IndexOf(':') + 1).Split('|');
                for (int i = 0; i < patterns.Length; i++)
                {
                    // A pattern only produces an expression if the key obj.Name + ".URI[pattern]"
                    // exists. The result, named "/for-server" + pattern, records the changer value
                    // so that a match also sets that field.
                    String newUri = Conf[obj.Name + ".URI[" + patterns[i] + "]"];
                    AppConfig.commonLogger.log("dynamicform-config", "URI<" + patterns[i] + ">=" + newUri);
                    if (newUri != null && newUri.Length > 0)
                    {
                        RecognizerExpression newOut = RecognizerExpression.Build("/for-server" + patterns[i], newUri, obj, Conf);
                        if (newOut == null) continue;
                        Out.Add(newOut);
                        newOut.changers[ch] = values[i];
                    }


                }
            }

            // Alternative groups are numbered from 1 and read until the ".Part" key is missing or
            // empty.
            for (int alt = 1; ; alt++)
            {
                String altPattern = Conf[obj.Name + ".Regex.Alt[" + alt + "].Part"];
                if (altPattern == null || altPattern.Length == 0) break;

                // Unescapes backslash-escaped characters, so "\{" in the table becomes "{", and
                // the part can then be found literally in templates.
                altPattern = Regex.Replace(altPattern, @"\\(.)", "$1");
                Match altPatternM = VarInterpolation.Regex_Variables.Match(altPattern);
                // The first variable named in the part becomes the changer set on alternates; it
                // is empty when the part names none.
                String alt_var_to_set = altPatternM.Success ? altPatternM.Groups[VarInterpolation.POS_VARNAME].Value : "";

                List<RecognizerExpression> new_exprs0 = new List<RecognizerExpression>();

                // Server pass: each ".Alt[k].Expr" value replaces the part in the server template
                // and yields a new expression named Name[alt][k] whose changer is set to the
                // matching ".Val". New items are gathered first because Out cannot change while it
                // is being enumerated.
                foreach (RecognizerExpression eOri in Out)
                {
                    if (eOri.server.expr.Contains(altPattern))
                    { //server
                        for (int valInd = 1; ; valInd++)
                        {
                            String altActual = Conf[obj.Name + ".Regex.Alt[" + alt + "].Alt[" + valInd + "].Expr"];
                            if (altActual == null || altActual.Length == 0) break;

                            new_exprs0.Add(buildAltExpression(eOri, eOri.Name + "[" + alt + "][" + valInd + "]", null, SubExpression.Build(true,
                                    eOri.server.expr.Replace(altPattern, altActual), true, obj, Conf), alt_var_to_set,
                                    Conf[obj.Name + ".Regex.Alt[" + alt + "].Alt[" + valInd + "].Val"]));


                        }
                    }
                }

                Out.AddRange(new_exprs0);
                new_exprs0.Clear();


                //Arguments; NOT Path
                for (int i = 0; i < Out.Count; i++)
                {
                    foreach (KeyValuePair<String, SubExpression> pair in Out[i].args) if (pair.Value.expr.Contains(altPattern))
                        {
                            //alternative pattern
                            for (int valInd = 1; ; valInd++)
                            {
                                String altActual = Conf[obj.Name + ".Regex.Alt[" + alt + "].Alt[" + valInd + "].Expr"];
                                if (altActual == null || altActual.Length == 0) break;
                                new_exprs0.Add(buildAltExpression(Out[i], Out[i].Name + "[" + alt + "][" + valInd + "]", pair.Key,
                                        SubExpression.Build(Out[i].IsMandatoryInUri(pair.Key), pair.Value.expr.Replace(altPattern, altActual), true, obj, Conf)
                                        , alt_var_to_set,
                                        Conf[obj.Name + ".Regex.Alt[" + alt + "].Alt[" + valInd + "].Val"]));
                            }

                            //no-value pattern
                            String ifEmpty = Conf[obj.Name + ".Regex.Alt[" + alt + "].If_empty"];
                            // When ".If_empty" is set, an extra alternate drops the part entirely
                            // and sets the changer to that value.
                            if (ifEmpty != null && ifEmpty.Length > 0)
                                new_exprs0.Add(buildAltExpression(Out[i], Out[i].Name + "[" + alt + "][empty]", pair.Key,
                                        SubExpression.Build(Out[i].IsMandatoryInUri(pair.Key), pair.Value.expr.Replace(altPattern, ""), true, obj, Conf)
                                        , alt_var_to_set, ifEmpty));

                            Out.AddRange(new_exprs0);
                            new_exprs0.Clear();
                        }

                }

            }

            AppConfig.commonLogger.log("recognizer-config", "Regular expressions for "+obj.Name+" : \n" + String.Join("\n", Out.Select(item => "\t" + item.ToString())));

            return Out.ToArray();
        }

        /// <summary>
        /// A null varName means the server is replaced and the original args dictionary is shared.
        /// Otherwise args is copied with one entry replaced and the server is shared. Changers are
        /// always copied into a new CiTable, so the source expression is left untouched.
        /// </summary>
        private static RecognizerExpression buildAltExpression(RecognizerExpression exprOri, String exprName, String varName, SubExpression varVal, String changerName, String changerVal)
        {
            Dictionary<String, SubExpression> newArgs = exprOri.args;
            if (varName != null)
            {
                newArgs = new Dictionary<string, RecognizerExpression.SubExpression>();
                foreach (KeyValuePair<String, SubExpression> pair in exprOri.args)
                    newArgs[pair.Key] = pair.Value;
                newArgs[varName] = varVal;
            }
            CiTable<String> newChangers = new CiTable<string>();
            foreach (KeyValuePair<String, String> pair in exprOri.changers)
                newChangers[pair.Key] = pair.Value;
            newChangers[changerName] = changerVal;

            return new RecognizerExpression
            {
                Name = exprName,
                proto = exprOri.proto,
                server = varName == null ? varVal : exprOri.server,
                port = exprOri.port,
                args = newArgs,
                changers = newChangers
            };
        }


        /// <summary>
        /// All dialog configs are loaded on each call. A live cache entry is returned as is,
        /// reconfigured with the current changer configs first when it has a ConfigReference.
        /// Otherwise the first instance whose check returns non-null wins, so the order of
        /// AllDialogsList decides ties.
        /// </summary>
        public static DynamicRecognition recognize(Uri uri0)
        {
            List<DialogConfig> allConfig = DatabaseProviderConfig.AllDialogsList();
            if (DynamicRecognition.cache.ContainsKey(uri0) && DynamicRecognition.cache[uri0].IsAlive)
            {
                AppConfig.commonLogger.log("dynamicform-cache", uri0 + " in cache");
                DynamicRecognition found = DynamicRecognition.cache[uri0].Target as DynamicRecognition;
                if (found.ConfigReference != null)
                {
                    found.Reconfigure(allConfig.OfType<DialogConfigChanger>());
                }
                return found;
            }

            foreach (DialogConfigDynamicInstance obj in allConfig.OfType<DialogConfigDynamicInstance>())
            {
                DynamicRecognition found = obj.check(uri0);

                if(found != null)
                {
                    AppConfig.commonLogger.log("dynamicform-config", "URI " + uri0 + " recognized as " + found.ConfigReference.Name);
                    found.Reconfigure(allConfig.OfType<DialogConfigChanger>());
                    DynamicRecognition.cache[uri0] = new WeakReference(found);
                    return found;
                }
            }

            // An unrecognized URI is also cached, as an empty DynamicRecognition, so later lookups
            // skip the scan while it stays alive.
            DynamicRecognition Out = new DynamicRecognition();
            DynamicRecognition.cache[uri0] = new WeakReference(Out);
            return Out;

        }

        /// <summary>
        /// Returns null when the URI does not match URI_REGEX. The server is treated as a regex,
        /// while the port and the arguments are literal templates. The port is null when the URI
        /// has no port part.
        /// </summary>
        public static RecognizerExpression Build(String Name, String uri, DialogConfigDynamicInstance dconf, CiTable<String> Conf)
        {
            Match uriM = URI_REGEX.Match(uri);
            if (!uriM.Success) return null;
            Dictionary<String, SubExpression> argList = new Dictionary<string, SubExpression>();
            RecognizerExpression Out = new RecognizerExpression
            {
                Name = Name,
                proto = uriM.Groups[1].Value,
                args = argList,
                server = SubExpression.Build(uriM.Groups[2], true, dconf, Conf),
                port = SubExpression.Build(uriM.Groups[3], false, dconf, Conf)
            };

            // Tokens without '=' or starting with '=' are skipped; a repeated name keeps its last
            // value.
            foreach (string arg2 in uriM.Groups[4].Value.Split('&'))
            {
                int equals = arg2.IndexOf('=');
                if (equals < 1)
                {
                    continue;
                }
                argList[arg2.Substring(0, equals)] =
                    SubExpression.Build(
                        Out.IsMandatoryInUri(arg2.Substring(0, equals)),
                       arg2.Substring(equals + 1), false, dconf, Conf);
            }

            return Out;
        }

        /// <summary>
        /// Any failed step returns null and discards the partly filled table. Changer values are
        /// written first, so later server, port or argument captures of the same name overwrite
        /// them.
        /// </summary>
        public CiTable<String> Recognize(Uri uri0)
        {


            if (!uri0.Scheme.Equals(proto, StringComparison.CurrentCultureIgnoreCase)) return null;

            CiTable<String> Ret = new CiTable<string>();
            foreach (KeyValuePair<String, String> pair in changers)
            {
                String fieldName = pair.Key;
                if (fieldName.StartsWith("Field.", StringComparison.CurrentCultureIgnoreCase))
                    fieldName = fieldName.Substring(6);

                // For a value "1==One" under "Field.lang", this stores Field.lang = "1" and lang =
                // "One". Without "==" both keys get the whole value.
                Ret[fieldName] = Ret["Field."+fieldName] = pair.Value;
                if (pair.Value.Contains("=="))
                {
                    Ret[fieldName] = pair.Value.Substring(pair.Value.IndexOf("==") + 2);
                    Ret["Field." + fieldName] = pair.Value.Substring(0, pair.Value.IndexOf("=="));
                }
            }

            if (!server.Recognize(uri0.Host, Ret))
                return null;

            // With a port template and no explicit port (Uri.Port is -1 only for schemes without a
            // known default), the URI is accepted only if the port regex text contains a default:
            // 5432 for direct schemes or 80/443 for rest schemes. The rest list wins when a scheme
            // is in both.
            if (port != null && port.expr != null && port.expr.Trim().Length > 0)
            {
                if (uri0.Port < 0)
                {
                    String[] defaults = new string[0];
                    bool accept = false;
                    if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(uri0.Scheme))
                        defaults = new[] { "5432" };
                    if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(uri0.Scheme))
                        defaults = new[] { "80", "443" };

                    foreach (String df in defaults)
                        if (port.asRegex.ToString().Contains(df))
                            accept = true;

                    AppConfig.commonLogger.log("recognizer-action", "Missing port number, check " + port.asRegex + " against defaults (" + String.Join(",", defaults) + ") => " + accept);
                    if (!accept) return null;
                }
                else if (!port.Recognize(uri0.Port + "", Ret))
                    return null;
            }
            else
            {
                // Without a port template, an explicit port is accepted only when it is one of the
                // scheme family's defaults.
                if(uri0.Port > 0)
                {
                    String[] defaults = new string[0];
                    if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(uri0.Scheme))
                        defaults = new[] { "5432" };
                    if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(uri0.Scheme))
                        defaults = new[] { "80", "443" };
                    AppConfig.commonLogger.log("recognizer-action", "SubExpression: port must be null, now is " + uri0.Port);
                    if (defaults.Contains(uri0.Port + ""))
                        AppConfig.commonLogger.log("recognizer-action", "Accepted because in defaults");
                    else return null;
                } else AppConfig.commonLogger.log("recognizer-action", "SubExpression: port is null, as expected");
            }



            // Query still holds its leading '?'. The value runs from just after key + "=" up to
            // the next '&'; for "?a=1&b=2" and key "b" it is "2". A missing argument fails only
            // when it is mandatory.
            foreach (KeyValuePair<String, SubExpression> pair in args)
            {
                int nextQuestion = uri0.Query.IndexOf(pair.Key + "=");
                if (nextQuestion < 0)
                {
                    if (pair.Value.IsMandatory)
                        return null;
                    else
                        continue;
                }
                String sub = uri0.Query.Substring(nextQuestion + pair.Key.Length + 1);
                if (sub.Contains('&'))
                    sub = sub.Substring(0, sub.IndexOf('&'));

                if (!pair.Value.Recognize(sub, Ret))
                    return null;
            }

            return Ret;
        }

        public override string ToString()
        {
            return Name + ": {\n\tproto: " + proto + "; server: " + (server == null ? "null" : server.expr + " / " + server.asRegex) +
                "; port: " + (port == null ? "null" : port.expr + " / " + port.asRegex) +
                "\n\t; args: {" + String.Join(";", args.Select(item => item.Key + " => " + item.Value.expr)) + "}" +
                "\n\t; changers: {" + String.Join(";", changers.Select(item => item.Key + " => " + item.Value)) + "}" +
                "\n\t}";
        }

        /// <summary>
        /// For directdb, true when "db" occurs past the first character ("mydb" yes, "db" no); for
        /// restdb, likewise for "path". Any other scheme gives false.
        /// </summary>
        public bool IsMandatoryInUri(String key)
        {
            if (proto.Equals("directdb", StringComparison.CurrentCultureIgnoreCase))
                return key.IndexOf("db", StringComparison.CurrentCultureIgnoreCase) > 0;
            if (proto.Equals("restdb", StringComparison.CurrentCultureIgnoreCase))
                return key.IndexOf("path", StringComparison.CurrentCultureIgnoreCase) > 0;
            return false;
        }

        /// <summary>
        /// Holds the source template, the anchored regex built from it, and the variable names in
        /// capture-group order.
        /// </summary>
        public sealed class SubExpression
        {
            public String expr;
            public Regex asRegex;
            public List<String> varList;
            public bool IsMandatory = true;

            /// <summary>
            /// Yields null for an unmatched group, which is how an absent port becomes null.
            /// </summary>
            public static SubExpression Build(Group part, bool isRegex, DialogConfigDynamicInstance dconf, CiTable<String> Conf)
            {
                return part.Success ? SubExpression.Build(true, part.Value, isRegex, dconf, Conf) : null;
            }

            public static SubExpression Build(bool mandatory, String part, bool isRegex, DialogConfigDynamicInstance dconf, CiTable<String> Conf)
            {
                String expr_as_regex = part;

                // For literal templates, '.', '?' and '^' are escaped in each run of text before a
                // '{'; "a.b${Field.x}" becomes "a\.b${Field.x}".
                if (!isRegex)
                    expr_as_regex = Regex.Replace(expr_as_regex, "(^|\\})(.+?)\\{",
                        m =>
                        {
                            String x = Regex.Replace(m.Groups[2].Value, "([\\.\\?\\^])", "\\$1");
                            return m.Groups[1].Value + x + "{";
                        }); //regularize non-regex args

                // Each %XX escape becomes an alternation of the escaped decoded character or the
                // escape text itself, so "%2F" turns into "(?:\/|%2F)".
                expr_as_regex = Regex.Replace(expr_as_regex, @"\%([0-9A-Fa-f]{2})", mp => {
                    int x = int.Parse(mp.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                    return "(?:" + "\\" + (char)x + "|" + mp.Groups[0].Value + ")";
                });

                // Each pass resolves constant references through replaceConsts, and the loop
                // repeats while any "${const" text remains, compared in lower case.
                if (expr_as_regex.ToLower().Contains("${const"))
                {
                    while (expr_as_regex.ToLower().Contains("${const"))
                    {
                        AppConfig.commonLogger.log("dialog-constants", "Reducing constants in " + expr_as_regex);
                        expr_as_regex = replaceConsts(expr_as_regex, Conf, dconf);
                    }
                    AppConfig.commonLogger.log("dialog-constants", "Constant-reduced regex = " + expr_as_regex);
                }

                List<string> varList = new List<string>();

                // ExpandFieldTypes appends names to varList as placeholders are replaced. That
                // order must match the capture group numbers that Recognize reads.
                expr_as_regex = VarInterpolation.Regex_Variables.Replace(expr_as_regex,
                    m => dconf.ExpandFieldTypes(m, varList, Conf));

                return new SubExpression
                {
                    IsMandatory = mandatory,
                    asRegex = new Regex("^" + expr_as_regex + "$"),
                    expr = part,
                    varList = varList
                };
            }

            /// <summary>
            /// Nested Const references in a name are reduced recursively. Other variables are
            /// expanded with "?" appended. A name with '(' is used as a pattern against every
            /// "Const." key, and the distinct matching values are joined as "(?:v1|v2)", or "(?:)"
            /// when none match. A plain name is a direct lookup.
            /// </summary>
            private static string replaceConsts(string regex, CiTable<String> consts, DialogConfigDynamicInstance dconf)
            {
                return Regex.Replace(regex, @"\$\{Const\.((?:[^\[\}]|(?:\[[^\]]+\]))+)\}", delegate (Match m)
                {
                    String variable = m.Groups[1].Value;
                    AppConfig.commonLogger.log("dialog-constants", "Evaluating constant " + variable);

                    string ret;
                    if (variable.Contains("${Const."))
                        ret = "${Const." + replaceConsts(variable + "}", consts, dconf);
                    else if (variable.Contains("${"))
                        ret = "${Const." + VarInterpolation.Regex_Variables.Replace(variable + "}",
                            m2 => dconf.ExpandFieldTypes(m2, null, consts) + "?");
                    else if (variable.Contains("("))
                    {

                        HashSet<String> matchingValues = new HashSet<String>();
                        foreach (KeyValuePair<String, String> pair in consts)
                        {
                            if (Regex.IsMatch(pair.Key, "Const." + variable.Replace("[", "\\[").Replace("]", "\\]"), RegexOptions.IgnoreCase))
                                matchingValues.Add(pair.Value);
                        }
                        ret = "(?:" + String.Join("|", matchingValues.ToArray()) + ")";
                    }
                    else ret = consts["Const." + variable];
                    return ret;
                }, RegexOptions.IgnoreCase);
            }

            /// <summary>
            /// The input is percent-decoded before matching. Capture group i+1 goes to varList[i]
            /// and its Field. key, with the same "==" split as changers.
            /// </summary>
            public bool Recognize(String part, CiTable<String> res)
            {
                part = Regex.Replace(part, @"\%([0-9A-Fa-f]{2})", mp => ((char)int.Parse(mp.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
                Match m = asRegex.Match(part);
                AppConfig.commonLogger.log("recognizer-action", "Subexpression: Checking " + part + " against " + asRegex + " => " + m.Success);

                if (!m.Success) return false;

                for (int i = 0; i < varList.Count; i++)
                {
                    AppConfig.commonLogger.log("recognizer-action-detail", "Set Match["+(i+1)+"]:" + varList[i] + " = " + m.Groups[i + 1].Value);
                    res[varList[i]] = res["Field." + varList[i]] = m.Groups[i + 1].Value;
                    if (res[varList[i]].Contains("=="))
                    {
                        res[varList[i]] = res[varList[i]].Substring(res[varList[i]].IndexOf("==") + 2);
                        res["Field." + varList[i]] = res["Field." + varList[i]].Substring(0, res["Field." + varList[i]].IndexOf("=="));
                    }
                }
                return true;
            }
        }

    }

    /// <summary>
    /// Abstract base for the provider options forms; subclasses supply the options object and the
    /// creation service values.
    /// </summary>
    public abstract class OptionsDialog : Form
    {
        public abstract StudioPlugin.TranslationProvider.Database.DatabaseTranslationOptions Options { get; }

        public DatabaseType DatabaseType { get; set; }

        public abstract String CreationServiceUrl { get; }
        public abstract String CreationServiceAuth { get; }
        public abstract String CreationServiceExpect { get; }

        /// <summary>
        /// The copy source defaults to Instances-Config.ini in the install folder. Picking a file
        /// "as is" stores it in the options and stops. Any other pick clears the stored file and
        /// uses the pick as the copy source, and a cancel keeps the default.
        /// </summary>
        protected void btnConfig_Click(object sender, EventArgs e)
        {
            String fileSrc = Path.Combine(AppConfig.Install_Dir, "Instances-Config.ini");

            var altFiles = DatabaseProviderConfig.ConfigFiles;
            if (altFiles.Count > 0)
            {
                ListFilesForm lff = new ListFilesForm(altFiles);
                if (Options.ConfigFile != null) lff.SelectedFileName = Options.ConfigFile;
                if (lff.ShowDialog(this) == DialogResult.OK)
                {
                    if (lff.AsIs)
                    {
                        Options.ConfigFile = lff.SelectedFileName;
                        return;
                    }
                    else
                    {
                        Options.ConfigFile = null;
                        fileSrc = lff.SelectedFileName;
                    }
                }
            }

            // The working copy is named from ShortName with '/' replaced by '_', or "_temp_" when
            // ShortName is empty.
            String folderBak = Path.GetTempPath();
            String folderProj = AppConfig.commonInterpolation.GetStandardVariable("CurrentProject.Path");
            String fileName = Options.ShortName.Replace('/', '_');
            if (fileName.Length == 0) fileName = "_temp_";
            fileName = fileName + ".ini";

            FileInfo projFile = new FileInfo(Path.Combine(folderProj ?? "", fileName));
            FileInfo tempFile = new FileInfo(Path.Combine(folderBak, fileName));
            // An existing temp copy is refreshed only from a newer project-folder copy and never
            // re-copied from the source; a missing one is created from the source.
            if (tempFile.Exists)
            {
                if (projFile.Exists && projFile.LastWriteTime.Ticks > tempFile.LastWriteTime.Ticks)
                    File.Copy(projFile.FullName, tempFile.FullName, true);
            }
            else
            {
                File.Copy(fileSrc, tempFile.FullName);
            }

            // Uses the configured editor with the path quoted, or otherwise the shell's default
            // program for .ini files.
            String ed = DatabaseProviderConfig.DialogDefault("all", "editor", "");
            if (ed.Length > 0)
                Process.Start(ed, "\"" + tempFile.FullName + "\"");
            else Process.Start(tempFile.FullName);
        }

        /// <summary>
        /// The control and its label are disabled when the field is forced for this window or for
        /// "all", and hidden when it is hidden for either.
        /// </summary>
        protected static void changeStatus(string win, string name, Control box, Label label)
        {
            box.Enabled = label.Enabled =
                !DatabaseProviderConfig.isForced(win, name) && !DatabaseProviderConfig.isForced("all", name);
            box.Visible = label.Visible =
                !DatabaseProviderConfig.isHidden(win, name) && !DatabaseProviderConfig.isHidden("all", name);
        }
    }
}
