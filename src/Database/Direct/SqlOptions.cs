/*
 * Holds the table settings of an SQL-backed memory or termbase and reads the tables' structure
 * from PostgreSQL's INFORMATION_SCHEMA. validate opens a connection and records in ColTypes each
 * column's type, under r.name for the read table and w.name for the written one. It also stores
 * non-empty defaults of mem_ columns in the provider's meta table. With readStructure, it then
 * expands a composite props column type into its attribute list and loads per-table options from
 * the first meta view that exists. validate must run first, since the helper properties reach
 * logger, config and meta through the provider it stores.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// Options of a memory kept in an SQL table: the table(s), the driver, and the reading of the table structure.
    /// URI parameters: table=name to read and write in, or table=write,read where the searches read another
    /// (e.g. inherited) table; inherit=X to drop the read table's results when the written one has some.
    /// </summary>
    public abstract class SqlOptions : DatabaseTranslationOptions
    {
        protected SqlOptions(string scheme) : base(scheme) { }
        protected SqlOptions(Uri uri) : base(uri) { }

        public string Table
        {
            get { return _uriBuilder["table"]; }
            set { _uriBuilder["table"] = value; }
        }
        /// <summary>
        /// Table "tm_w, tm_r" gives TableWrite "tm_w" and TableRead "tm_r"; a single name "tm" is
        /// both.
        /// </summary>
        public string TableWrite { get { return Table.Split(',')[0].Trim(); } }
        public string TableRead { get { return Table.Split(',')[Table.Contains(",") ? 1 : 0].Trim(); } }
        /// <summary>
        /// This is the first character of inherit, e.g. 'X' for inherit=X, or a space when the
        /// parameter is absent or empty.
        /// </summary>
        public char InheritanceMode { get { return string.IsNullOrEmpty(_uriBuilder["inherit"]) ? ' ' : _uriBuilder["inherit"][0]; } }

        /// <summary>Upper-case column types, as r.col for the read table and w.col for the written one.</summary>
        public CiTable<string> ColTypes { get; set; } = new CiTable<string>();

        public abstract string Database { get; }
        public abstract string Section { get; }
        public abstract DbProviderFactory Driver { get; }
        public abstract string[] DriverInfo { get; }
        public abstract void CommandRedefine(DbCommand command, ILogger logger);
        public abstract string ConnectionParams(DatabaseInstanceConfig config);

        /// <summary>
        /// The Npgsql section is reported as Direct; any other section is its own type name.
        /// </summary>
        public override string Type { get { return "Npgsql".Equals(Section) ? "Direct" : Section; } }

        public override DatabaseTranslationProvider BuildTranslationMemoryProvider()
        {
            return new DirectDatabaseTranslationProvider(this);
        }

        public override DatabaseTerminologyProvider BuildTerminologyProvider()
        {
            return new DirectTerminologyProvider(this);
        }

        // the provider being validated, whose logger, configuration and meta-info the structure reading uses
        private DatabaseProvider validating;
        /// <summary>
        /// Both aliases are this instance.
        /// </summary>
        private SqlOptions DirectOptions { get { return this; } }
        private SqlOptions Options { get { return this; } }
        /// <summary>
        /// These read through validating, so they throw until validate has set it.
        /// </summary>
        private ILogger logger { get { return validating.logger; } }
        private DatabaseInstanceConfig config { get { return validating.config; } }
        private CiTable<object> meta { get { return validating.meta; } }

        delegate void OnStructureAction(string columnName, string typeSchema, string typeName, string defaultValue);

        /// <summary>
        /// Runs one INFORMATION_SCHEMA query and calls action once per row, in ordinal order.
        /// isType selects the attributes of a composite type (ATTRIBUTES, with udt_ filters)
        /// instead of the columns of a table (COLUMNS, with table_ filters). For a table the filter
        /// reads: where table_name = :name and table_catalog = :catalog and table_schema = :schema.
        /// </summary>
        private void GetStructure(bool isType, DbConnection connection, string schema, string name, OnStructureAction action) {
        	logger.log("sql-struct", "Reading structure info about " + (isType ? " type " : " table ") + schema + "->" + name);
            string where = isType ? "udt_" : "table_";
            where = "where " + where + "name = :name and " + where + "catalog = :catalog and " + where + "schema = :schema";
            string from = isType ? "select attribute_name, attribute_udt_schema, attribute_udt_name, attribute_default from INFORMATION_SCHEMA.ATTRIBUTES " + where :
                                       "select column_name, udt_schema, udt_name, column_default from INFORMATION_SCHEMA.COLUMNS " + where;
            from += " order by ordinal_position";
            logger.log("sql-code", "Get struct info : " + from);
            using (DbCommand command = connection.CreateCommand())
            {
                // The limit applies only when it lies between 1 and Int32.MaxValue - 1; otherwise
                // the command keeps its provider's default timeout.
                Int32 timeOut = this.config.Limit("maxTime@" + DirectOptions.Section, DirectOptions.HostName, null);
                if (timeOut > 0 && timeOut < Int32.MaxValue) command.CommandTimeout = timeOut;
                logger.log("sql-conn", "SQL timeout defined as " + timeOut + " seconds, set to " + command.CommandTimeout + " milliseconds");
                command.CommandText = from;
                DbParameter param;
                command.Parameters.Add(param = command.CreateParameter());
                param.ParameterName = "name";
                param.DbType = DbType.String;
                // Name and schema are lowered because PostgreSQL stores unquoted identifiers in
                // lower case; the catalog is compared as configured.
                param.Value = name.ToLower();
                command.Parameters.Add(param = command.CreateParameter());
                param.ParameterName = "catalog";
                param.DbType = DbType.String;
                param.Value = DirectOptions.Database;
                command.Parameters.Add(param = command.CreateParameter());
                param.ParameterName = "schema";
                param.DbType = DbType.String;
                param.Value = schema.ToLower();
                // The subclass is given the command before it runs.
                DirectOptions.CommandRedefine(command, logger);
                // Each value is cast with as string, so a NULL, such as a missing column_default,
                // reaches action as null.
                using (DbDataReader fields = command.ExecuteReader()) {
                    while (fields.Read()) action(fields[0] as string, fields[1] as string, fields[2] as string, fields[3] as string);
                }
            } 
        }
        public override void validate(DatabaseProvider provider, bool readStructure)
        {
            // This must be set first: every logger, config and meta access below goes through it.
            validating = provider;
            // open direct connection
            foreach (String driverInfo in DirectOptions.DriverInfo) logger.log("start", "Using " + driverInfo);
            logger.log("sql-conn", "Try to open connection opened to " + DirectOptions.ConnectionParams(config));
            DbConnection testConn = DirectOptions.Driver.CreateConnection();
            testConn.ConnectionString = DirectOptions.ConnectionParams(config);
            testConn.Open();
            // A fresh table is started so that columns from an earlier validation do not linger.
            DirectOptions.ColTypes = new CiTable<String>();
            string table = DirectOptions.TableRead;
            string schema = "public";
            // A dotted name splits into schema and table at the first dot, e.g. "tm.units" gives
            // schema tm and table units; otherwise the schema is public.
            if (table.Contains("."))
            {
                schema = table.Substring(0, table.IndexOf("."));
                table = table.Substring(table.IndexOf(".") + 1);
            }
            GetStructure(false, testConn, schema, table, delegate(string name, string typeSchema, string typeName, string defaultValue) {
                DirectOptions.ColTypes["r." + name] = typeName.ToString().ToUpper();
                // Built-in types, from public or pg_catalog, keep just the upper-cased name, e.g.
                // TEXT; other types become schema.NAME, which doReadStructure splits again.
                if (!typeSchema.Equals("public") && !typeSchema.Equals("pg_catalog")) DirectOptions.ColTypes["r." + name] = typeSchema + "." + typeName.ToString().ToUpper();
                logger.log("sql-struct", "Table " + schema + "." + table + " has column " + name + " as " + DirectOptions.ColTypes["r." + name]);
            });
            // schema and table now move to the written table, and the error message and
            // doReadStructure below use these values.
            table = DirectOptions.TableWrite;
            schema = "public";
            if (table.Contains("."))
            {
                schema = table.Substring(0, table.IndexOf("."));
                table = table.Substring(table.IndexOf(".") + 1);
            }
            GetStructure(false, testConn, schema, table, delegate(string name, string typeSchema, string typeName, string defaultValue) {
                DirectOptions.ColTypes["w." + name] = typeName.ToString().ToUpper();
                if (!typeSchema.Equals("public") && !typeSchema.Equals("pg_catalog")) DirectOptions.ColTypes["w." + name] = typeSchema + "." + typeName.ToString().ToUpper();
                logger.log("sql-struct", "Table " + schema + "." + table + " has column " + name + " as " + DirectOptions.ColTypes["w." + name] + " default " + defaultValue);
                // For mem_ columns of the written table, a non-empty default expression is kept in
                // meta under the column name; without one, the value is looked for in the meta
                // view.
                if (name.StartsWith("mem_", StringComparison.CurrentCultureIgnoreCase))
                    if (defaultValue != null && defaultValue.Length > 0) logger.log("sql-struct", name + " for " + schema + "." + table + " : default " + (meta[name] = defaultValue));
                        else logger.log("sql-struct", "Table " + schema + "." + table + " : search " + name + " in META");
            });
            // Both tables fill the same ColTypes, so this fails only when neither was found; the
            // message names the written table.
            if (DirectOptions.ColTypes.Count == 0) throw new Exception(
                "Could not find info about table " + schema + "." + table + " in server " + Options.HostName +
                "\nPlease check if it really exists, that you targetted server " + Options.HostName + " and you have the correct access rights");
            if (readStructure) doReadStructure(testConn, schema, table);
            testConn.Close();
            logger.log("sql-conn", "Postgres validation connection to " + DirectOptions.ConnectionParams(config) + " closed");
        }
        private void doReadStructure(DbConnection testConn, string schema, string table) {
            // determine structure of properties field if any
            if (DirectOptions.ColTypes["w.props"] != null) {
                // Uses the written table's props type; ColTypes is case-insensitive, so a Props
                // column counts too.
                string propSchema = "public";
                string propTableName = DirectOptions.ColTypes["w.props"];
                // A type name kept as schema.NAME is split back into its parts, and GetStructure
                // lowers both parts again for the lookup.
                if (propTableName.Contains(".")) {
                    string[] parts = propTableName.Split('.');
                    propSchema = parts[0];
                    propTableName = parts[1];
                }
                System.Text.StringBuilder typesBuilder = new StringBuilder();
                GetStructure(true, testConn, propSchema, propTableName, delegate(string attributeName, string ts1, string tn1, string dv1) {
                    typesBuilder.Append(attributeName).Append(",");
                });
                // Only a composite type has attributes. For example, type tm.PROPS with attributes
                // a and b becomes tm.PROPS(a,b), while a built-in type such as TEXT stays
                // unchanged.
                if (typesBuilder.Length > 0) {
                    typesBuilder.Remove(typesBuilder.Length - 1, 1);
                    DirectOptions.ColTypes["w.props"] = DirectOptions.ColTypes["w.props"] + "(" + typesBuilder + ")";
                }
                meta["props-col-type"] = PropertiesStore.ForType(DirectOptions.ColTypes["w.props"], logger);
                // The read table gets the same expanded type only when it has a props column too.
                if (DirectOptions.ColTypes["r.props"] != null)
                    DirectOptions.ColTypes["r.props"] = DirectOptions.ColTypes["w.props"];
                logger.log("sql-struct", "Storing properties for " + schema + "." + table + " as " + meta["props-col-type"] + " (native " + DirectOptions.ColTypes["w.props"] + ")");
            }

            // determine meta-info, from optionally existing tables
            try {
                StringBuilder sqlBuilder = new StringBuilder("select ");
                string propsType = null;
                // This is cleared first so that the break below and the check after the loop see
                // only a view found now.
                meta["meta_view_name"] = null;
                foreach (String candidate in DatabaseProviderConfig.Compatibilities("Direct.View.Meta")) {
                    // Each column found adds its name and ", " to the select list and marks the
                    // candidate as the view; the first candidate with any column wins.
                    GetStructure(false, testConn, "public", candidate, delegate(string colName, string typeSchema, string typeName, string defaultValue) {
                        sqlBuilder.Append(colName); meta["meta_view_name"] = candidate;
                        // A non-text propsStore column is cast to text in the query, and its real
                        // type is kept in propsType for parsing below.
                        if (colName.Equals("propsStore", StringComparison.CurrentCultureIgnoreCase))
                            if (!typeName.Equals("text", StringComparison.CurrentCultureIgnoreCase)) {
                                sqlBuilder.Append("::text"); propsType = typeName.ToUpper();
                                logger.log("sql-struct", "Options properties converted from " + propsType + " to text");
                            } else {
                                logger.log("sql-struct", "Options properties loaded from text");
                                propsType = "TEXT";
                            }
                        sqlBuilder.Append(", ");
                    });
                    if (meta["meta_view_name"] != null) {
                        break;
                    }
                }
                if (meta["meta_view_name"] == null) {
                    logger.log("sql-struct", "Could not find table for meta-info (none of " + string.Join(",", DatabaseProviderConfig.Compatibilities("Direct.View.Meta")) + " exist");
                }
                // This drops the last ", " and reads only the row for this table and schema. When
                // no candidate view exists, executing the statement throws, and the catch below
                // only logs it.
                sqlBuilder.Remove(sqlBuilder.Length - 2, 2).Append(" from public." + meta["meta_view_name"] + " where table_name = :table and table_schema = :schema");
                
                // read meta-info from the detected view if any
                logger.log("sql-code", "Reading options: " + sqlBuilder.ToString());
                using (DbCommand command = testConn.CreateCommand())
                {
                    command.CommandText = sqlBuilder.ToString();
                    DbParameter param;
                    command.Parameters.Add(param = command.CreateParameter());
                    param.ParameterName = "table";
                    param.DbType = DbType.String;
                    param.Value = table.ToLower();
                    command.Parameters.Add(param = command.CreateParameter());
                    param.ParameterName = "schema";
                    param.DbType = DbType.String;
                    param.Value = schema.ToLower();
                    DirectOptions.CommandRedefine(command, logger);
                    // The same timeout rule applies as in GetStructure.
                    Int32 timeOut = this.config.Limit("maxTime@" + DirectOptions.Section, DirectOptions.HostName, null);
                    if (timeOut > 0 && timeOut < Int32.MaxValue) command.CommandTimeout = timeOut;
                    using (DbDataReader settings = command.ExecuteReader())
                    {
                        while (settings.Read())
                            for (int i = 0; i < settings.FieldCount; i++)
                            {
                                string colName = settings.GetName(i);
                                // props columns are parsed with the PropertiesStore for the type
                                // found above, or for TEXT when the view stores text.
                                if (colName.StartsWith("props", StringComparison.CurrentCultureIgnoreCase)) {
                                    logger.log("sql-struct", "Option propStore found as '" + settings[i] + "' type " + propsType);
                                    PropertiesStore store = PropertiesStore.ForType(propsType, logger);
                                    meta[colName] = store.mapFromDatabase(settings[i].ToString(), new CiTable<string>(), "");
                                } else if (colName.StartsWith("mem_", StringComparison.CurrentCultureIgnoreCase))
                                    if (meta[colName] == null) {
                                        // When no column default set the entry, the value's type
                                        // follows the name's ending: path as string, id as Int32,
                                        // code as Int64; other endings leave the entry null.
                                        if (colName.EndsWith("path", StringComparison.CurrentCultureIgnoreCase)) meta[colName] = settings.GetString(i);
                                        else if (colName.EndsWith("id", StringComparison.CurrentCultureIgnoreCase)) meta[colName] = settings.GetInt32(i);
                                        else if (colName.EndsWith("code", StringComparison.CurrentCultureIgnoreCase)) meta[colName] = settings.GetInt64(i);
                                        logger.log("sql-struct", colName + " for " + schema + "." + table + " : read from " + meta["meta_view_name"] + " = " + meta[colName]);
                                    } else {
                                        // When validate already found a default, the view's value
                                        // is skipped and the entry is set back to null.
                                        logger.log("sql-struct", colName + " for " + schema + "." + table + " : using default value " + meta[colName]);
                                        meta[colName] = null;
                                    }
                                else if (colName.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase)) {
                                    // The key is the first three characters plus Lang, e.g.
                                    // tgt_lang gives tgtLang.
                                    meta[colName.Substring(0, 3) + "Lang"] = settings[i]; // meta "delata_lang"=>"delLang" has different size
                                    logger.log("config", "Table " + colName.Substring(0, 3) + " language  = " + settings[i]);
                                } else {
                                    // Any other column is kept under its own name,
                                    // case-insensitively.
                                    meta[settings.GetName(i)] = settings[i];
                                    logger.log("config", "Table option " + settings.GetName(i) + " = " + settings[i]);
                                }
                            }
                    }
                }
            } catch (Exception x) {
                // Any failure, a missing view included, leaves the options unread, and validate
                // itself still carries on.
                logger.log("sql-struct", "Table " + schema + "." + table + " has no options : " + x.Message);
            }
        }
    }
}
