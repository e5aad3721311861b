/*
 * Holds the direct-database translation provider, which only wraps SqlOptions and hands out
 * language directions, and a terminology provider that searches and inserts terms through an
 * ADO.NET connection made by the options' Driver. Search builds its SQL once, adding NOTE and
 * PROPS columns when ColTypes has "r.note" or "r.props" keys, and keeps it in selectSqlString.
 * Both search and insert write SQL with :name placeholders and pass the finished command through
 * CommandRedefine before running it, so a driver such as ODBC can rewrite them. Property values go
 * through the PropertiesStore kept in meta under "props-col-type".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data.Common;
using System.Data.Odbc;
using System.Data;
using Microsoft.Win32;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;
namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// This DatabaseTranslationProvider translates from and to stored database.
    /// It accesses the database directly.
    /// 
    /// </summary>
    public class DirectDatabaseTranslationProvider : DatabaseTranslationProvider
    {
        // this is called statically to initialize. We explicitly add Postgres.
        internal static void Register ()
        {
            DatabaseTranslationProviderFactory.RegisterSubtype("Direct", typeof(NpgsqlTranslationOptions));
            DatabaseTranslationProviderFactory.RegisterSubtype("ODBC", typeof(OdbcOptions));
        }

        #region "Our additions: Options, GetLanguageDirection"

        // these are just for convenience, because we know they are of this type but the base class just keeps a TranslationOptions
        // we don't have separate ones but rename it for consistency.
        public SqlOptions DirectOptions
        {
            get
            {
                // The "as" cast gives null instead of throwing when Options holds an options
                // object that is not SqlOptions.
                return Options as SqlOptions;
            }
            set
            {
                Options = value;
            }
        }

        /// The constructor passes the options object into the base class.
        public DirectDatabaseTranslationProvider(SqlOptions options)
            : base(options)
        {

        }
        public override ITranslationProviderLanguageDirection GetLanguageDirection(LanguagePair languageDirection)
        {
            // Each call creates a new language direction bound to this provider and the requested
            // pair.
            return new DirectDatabaseTranslationProviderLanguageDirection(this, languageDirection);
        }
        #endregion
    }

    public class DirectTerminologyProvider : DatabaseTerminologyProvider
    {
        /// <summary>
        /// Built on the first search and reused afterwards, so later changes to ColTypes do not
        /// alter the query of this instance.
        /// </summary>
        private string selectSqlString = null;

        public DirectTerminologyProvider(SqlOptions opt) :
            base(opt)
        { }

        /// <summary>
        /// The "new" modifier hides an inherited member of the same name; this one is read-only.
        /// </summary>
        new public SqlOptions DirectOptions
        {
            get
            {
                return Options as SqlOptions;
            }
        }

        // look up specific source words in the database
        protected override void DoSearchWords(ISet<String> words, IList<ISearchResult> result, int maxResultsCount)
        {
            try
            {
                // A fresh connection is opened for every search and disposed by the using block.
                using (DbConnection cnn = DirectOptions.Driver.CreateConnection())
                {
                    cnn.ConnectionString = DirectOptions.ConnectionParams(config);
                    cnn.Open();
                    // ColTypes is checked only while the SQL is still unbuilt; validate(true) runs
                    // first when ColTypes is empty, because the column checks below read it.
                    if (selectSqlString == null)
                    {
                        if (DirectOptions.ColTypes.Count == 0)
                            validate(true);
                        // we ask things like '(seller|trader|vendor|regrater)|(service & provider)|(supplier)' from the database, which uses the simple tsvector language
                        // we make tsvectors out of the src column only (hence "to_tsvector", singular)
                        selectSqlString = "select SRC, TRA, 1.0::double precision as SCORE " +
                                            " from " + DirectOptions.TableRead +
                                            " where to_tsvector('simple',src) @@ to_tsquery('simple', :value)";

                        // t.NOTE exists or note_ ... will be matched from metadata
                        if (DirectOptions.ColTypes.ContainsKey("r.note"))
                        {
                            logger.log("", "This has note. Add");
                            // Inserts the column into the select list, e.g. "... as SCORE  from T"
                            // becomes "... as SCORE  , NOTE from T"; when PROPS is added
                            // afterwards it lands after NOTE, so SCORE stays at index 2.
                            selectSqlString = selectSqlString.Replace("from ", ", NOTE from ");
                        }
                        // t.PROPS exists or props_
                        if (DirectOptions.ColTypes["r.props"] != null)
                        {
                            logger.log("", "This has properties. Add");
                            selectSqlString = selectSqlString.Replace("from ", ", PROPS from ");
                            // The cast matches because the inserted text ", PROPS from" holds "
                            // PROPS " with spaces on both sides, which becomes " PROPS::text ".
                            if (!DirectOptions.ColTypes["r.props"].Equals("VARCHAR") && !DirectOptions.ColTypes["r.props"].Equals("TEXT"))
                                // if the props column is other than text or varchar we get a type error. SO we cast text
                                selectSqlString = selectSqlString.Replace(" PROPS ", " PROPS::text ");
                        }

                        logger.log("sql-code", "search query for " + Name + " is " + selectSqlString);
                    }

                    using (DbCommand command = cnn.CreateCommand())
                    {
                        command.CommandText = selectSqlString;
                        command.Parameters.Add(command.CreateParameter());
                        command.Parameters[0].DbType = DbType.String;
                        command.Parameters[0].ParameterName = "value";
                        // All words form one OR query in set order, e.g. {seller, vendor} gives
                        // "seller | vendor" for to_tsquery.
                        command.Parameters[0].Value = string.Join(" | ", words.ToArray());

                        // Must run after all parameters are set: the ODBC version turns each :name
                        // into "?" and rebuilds the parameter list in placeholder order.
                        DirectOptions.CommandRedefine(command, logger);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int score = 100;

                                // SCORE is column 2; GetFloat is tried first and GetDouble is the
                                // fallback when it throws, e.g. 1.0 gives 100. If both fail the
                                // exception reaches the outer catch.
                                try
                                {
                                    score = (int)(100.0 * reader.GetFloat(2));
                                }
                                catch
                                {
                                    score = (int)(100.0 * reader.GetDouble(2));
                                }
                                // Read again for every row; when meta holds no PropertiesStore,
                                // propMap stays empty for that result.
                                PropertiesStore propertiesType = meta["props-col-type"] as PropertiesStore;
                                CiTable<String> propMap = new CiTable<String>();
                                if (propertiesType != null && DirectOptions.ColTypes["r.props"] != null) propertiesType.mapFromDatabase(reader["props"] as String, propMap, "");

                                // Note is read only when "r.note" was present, matching the column
                                // added to the query.
                                result.Add(CreateSearchResult(reader["src"] as string,
                                                              reader["tra"] as string,
                                                              DirectOptions.ColTypes.ContainsKey("r.note") ? reader["note"] as string : null,
                                                              score,
                                                              propMap));

                                logger.log("search-items-src", "Found " + reader["tra"] + " (score: " + score + ")");
                                // Counts every entry in result, including any present before this
                                // call; the early return also skips the final "Returned" log line.
                                if (result.Count >= maxResultsCount)
                                    return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while connecting, querying or reading is shown to the user and
                // swallowed; results added so far remain in the list.
                MessageBox.Show(e.Message);
            }
            logger.log("search", "Returned " + result.Count + " results");
        }

        // add term to db
        public override void AddTermToGlossary(String src, String tra, String note, ICollection<KeyValuePair<String,String>> properties)
        {
            // we don't have ColType if Options box has not been displayed. Therefore initialize if necessary
            if (DirectOptions.ColTypes.Count == 0)
                validate(true);

            // Unlike search, connection and insert errors are not caught here and reach the
            // caller.
            using (DbConnection cnn = DirectOptions.Driver.CreateConnection())
            {
                cnn.ConnectionString = DirectOptions.ConnectionParams(config);
                cnn.Open();
                using (DbCommand command = cnn.CreateCommand())
                {
                    // there is no "ON CONFLICT" in ODBC.
                    // But it offers a Command timeout. If MaxTime is in use (whether standard or TermStar), we use these 
                    int maxTime = config.Limit("maxTime@" + DirectOptions.Section + ",SQL", DirectOptions.HostName);
                    // Only positive limits below int.MaxValue set CommandTimeout; otherwise the
                    // driver default stays. With Section "ODBC" the key looked up is
                    // "maxTime@ODBC,SQL".
                    if (maxTime > 0 && maxTime < int.MaxValue)
                        command.CommandTimeout = maxTime;

                    command.CommandText = "insert into " + DirectOptions.TableWrite +
                                          "(src,tra) values (:src,:tra)";

                    DbParameter param;
                    command.Parameters.Add(param = command.CreateParameter());
                    param.ParameterName = "src";
                    param.DbType = DbType.String;
                    param.Value = src;

                    command.Parameters.Add(param = command.CreateParameter());
                    param.ParameterName = "tra";
                    param.DbType = DbType.String;
                    param.Value = tra;

                    if (DirectOptions.ColTypes.ContainsKey("w.note"))
                    {
                        // Turns "(src,tra) values (:src,:tra)" into "(src,tra,note) values
                        // (:src,:tra,:note)"; ",:tra" does not match ",tra" because of the colon.
                        command.CommandText = command.CommandText.Replace(",tra", ",tra,note").Replace(",:tra", ",:tra,:note");
                        command.Parameters.Add(param = command.CreateParameter());
                        param.ParameterName = "note";
                        param.DbType = DbType.String;
                        param.Value = note;

                    }

                    if (DirectOptions.ColTypes.ContainsKey("w.props"))
                    {
                        // After the note step, ",tra" inside ",tra,note" matches too, giving
                        // "(src,tra,props,note) values (:src,:tra,:props,:note)". The parameter
                        // list is src, tra, note, props, so placeholders and parameters pair up by
                        // name, and CommandRedefine reorders them by placeholder position.
                        command.CommandText = command.CommandText.Replace(",tra", ",tra,props").Replace(",:tra", ",:tra,:props");
                        PropertiesStore propertiesType = meta["props-col-type"] as PropertiesStore;
                        command.Parameters.Add(param = command.CreateParameter());
                        param.ParameterName = "props";
                        param.DbType = DbType.String;
                        // propertiesToDatabase leaves out keys starting with "_" and joins the
                        // remaining pairs in the store's format.
                        param.Value = propertiesType.propertiesToDatabase(properties);
                    }

                    // The message is built in a lambda handed to LogProvider; sources longer than
                    // 50 characters are cut to 40 plus "...", e.g. 60 characters give 43.
                    logger.log("update", new LogProvider(
                        () =>
                        {
                            string par0 = command.Parameters[0].Value.ToString();
                            if (par0.Length > 50) par0 = par0.Substring(0, 40) + "...";
                            return "Start Insert or update for : " + par0;
                        }
                    ));

                    try
                    {
                        // Rewriting sits inside the try, so its failures are logged with the
                        // parameters too.
                        DirectOptions.CommandRedefine(command, logger);
                        command.ExecuteNonQuery();
                        logger.log("update", new LogProvider(
                            () =>
                            {
                                string par0 = command.Parameters[0].Value.ToString();
                                if (par0.Length > 50) par0 = par0.Substring(0, 40) + "...";

                                return "Insert or update OK (" + par0 + ")";
                            }
                        ));

                    }
                    catch (Exception e)
                    {
                        logger.log("", "Error on update/insert: " + e.Message);
                        // Logs the parameter values as they stand after any rewrite, then passes
                        // the exception on to the caller.
                        for (int i = 0; i < command.Parameters.Count; i++)
                            logger.log("", "Parameter " + i + " = " + command.Parameters[i].Value);
                        throw e;
                    }

                }
            }
        }
    }
}
