/*
 * Holds a form question's settings and the service that stores QUESTION rows and runs a question's
 * lookup query. Question keeps a field's label, type, validation, page and ordinal placement, and
 * an optional database source. It loads its choices, config attributes and line-item columns
 * through services built from its token. QuestionService reads rows through
 * GetQuestionFromDataRow, soft-deletes by stamping DELETED_DATE, and after a successful write logs
 * history and updates the parent form's modified date. For search boxes, quoted @search patterns
 * in DbSourceQuery are rewritten into concatenations, and {Request...} placeholders become
 * @formfieldN parameters whose values are read by XPath from the serialized Instance.
 */
namespace Obvetro.Workflow.AppService.FormBuilder {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Linq;
    using System.Collections;
    using System.IO;
    using static Obvetro.Workflow.AppService.Task;
    using static Obvetro.Workflow.AppService.Process;
    public class Question : BaseObject {
        private string _questionsid;
        private string _clientid;
        private string _label;
        private string _help;
        private string _formsid;
        private string _section;
        /// <summary>
        /// _page, _ordinal and _maxlength use int.MinValue to mean unset. Their getters replace it
        /// with 1, 1 and 4000 and store that value.
        /// </summary>
        private int _page;
        private int _ordinal;
        private QuestionType _type;
        private YesNo _required;
        private string _validatorRegex;
        private string _validatorMessage;
        private int _maxlength;
        private string _databaseconnectionsid;
        private string _dbsourceconnstring;
        /// <summary>
        /// Holds either a query that passed the DbSourceQuery setter's keyword check or an empty
        /// string.
        /// </summary>
        private string _dbsourcequery;
        private string _dbsourcelabelcolumn;
        private string _dbsourcevaluecolumn;
        /// <summary>
        /// _dbAddlMappedFields and _dbHiddenSearchFields are comma-separated column lists. Insert
        /// and Update strip their spaces before saving, and SearchBoxResults splits the hidden list
        /// on commas to mark result columns.
        /// </summary>
        private string _dbAddlMappedFields;
        private string _dbHiddenSearchFields;
        private string _dbProvider;

        /// <summary>
        /// These three lists are cached by their Get methods. A non-null value, whether set
        /// directly or loaded, is never reloaded.
        /// </summary>
        private QuestionChoiceList _choices;
        private QuestionAttributeList _attributes;
        private QuestionLineItemColumnList _columns;
        /// <summary>
        /// _xattributes backs the Attributes hashtable and is separate from _attributes, which
        /// backs ConfigAttributes.
        /// </summary>
        private Hashtable _xattributes;


        //empty constructor.
        public Question() {
            // Every constructor names QUESTION_ID as the sequence column.
            this._seqcolumn = "QUESTION_ID";
        }

        //token constructor. initializes the underlying data service.
        public Question(Token t) {
            // The token lets the lazy Get methods and GetDatabaseConnection build services later.
            this._token = t;
            this.tv = true;
            this._seqcolumn = "QUESTION_ID";
        }

        //token & userinfo info
        public Question(Token t, long localid) {
            // Stores the token and the sequence column, as the other constructors do.
            QuestionService svc = new QuestionService(t);
            this._token = t;
            this._seqcolumn = "QUESTION_ID";
        }

        //public properties
        public string QuestionSID {
            get {
                return this._questionsid;
            }
            set {
                this._questionsid = value;
            }
        }

        public string ClientID {
            get {
                // With no stored client ID, the getter derives one from the numeric ID, so a
                // question with ID 8 reports "Q8". Insert saves this derived value, and MakeCopy
                // clears the field so the copy takes its new ID.
                if (!string.IsNullOrEmpty(this._clientid)){
                    return this._clientid;
                }
                else {
                    return "Q" + this._id.ToString();
                }
            }
            set {
                this._clientid = value;
            }
        }

        public string FormSID {
            get {
                return this._formsid;
            }
            set {
                this._formsid = value;
            }
        }

        public string DatabaseConnectionSID {
            get {
                return this._databaseconnectionsid;
            }
            set {
                this._databaseconnectionsid = value;
            }
        }


        public string Label {
            get {
                return this._label;
            }
            set {
                // Each label change is mirrored into _historyName, and GetQuestionFromDataRow sets
                // it again after loading.
                this._label = value;
                this._historyName = value;
            }
        }

        public string Help {
            get {
                return this._help;
            }
            set {
                this._help = value;
            }
        }

        public string Section {
            get {
                return this._section;
            }
            set {
                this._section = value;
            }
        }

        public int Page {
            get {
                // A page of int.MinValue is treated as unset and becomes page 1. A stored 0 is
                // returned as is, and Insert and Update save it as 1.
                if (_page == int.MinValue) _page = 1;
                return this._page;
            }
            set {
                this._page = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps this hashtable out of XML serialization of the question.
        /// </summary>
        [XmlIgnore()]
        public Hashtable Attributes {
            get {
                return this._xattributes;
            }
            set {
                this._xattributes = value;
            }
        }

        public QuestionType QuestionType {
            get {
                return this._type;
            }
            set {
                this._type = value;
            }
        }

        public YesNo Required {
            get {
                return this._required;
            }
            set {
                this._required = value;
            }
        }
        public string ValidatorRegex {
            get {
                return this._validatorRegex;
            }
            set {
                this._validatorRegex = value;
            }
        }

        public string ValidatorMessage {
            get {
                return this._validatorMessage;
            }
            set {
                this._validatorMessage = value;
            }
        }

        public int Maxlength {
            get {
                // An unset maximum length becomes 4000, the same value GetQuestionFromDataRow uses
                // for a NULL MAXLENGTH column.
                if (_maxlength == Int32.MinValue) _maxlength = 4000;
                return this._maxlength;
            }
            set {
                this._maxlength = value;
            }
        }

        //complex attributes
        public QuestionChoiceList Choices {
            get {
                return this._choices;
            }
            set {
                this._choices = value;
            }
        }

        public QuestionAttributeList ConfigAttributes {
            get {
                // Reading this property goes through GetConfigAttributes, which queries on first
                // access when a token is present.
                return this.GetConfigAttributes();
            }
            set {
                this._attributes = value;
            }
        }

        public QuestionLineItemColumnList Columns {
            get {
                // Reading this property loads columns on first access, but only for LineItem
                // questions. For other types it returns whatever was set, possibly null.
                return this.GetColumns();
            }
            set {
                this._columns = value;
            }
        }

        public string DbSourceConnString {
            get {
                return this._dbsourceconnstring;
            }
            set {
                this._dbsourceconnstring = value;
            }
        }

        public string DbSourceQuery {
            get {
                return this._dbsourcequery;
            }
            set {
                // A null query is stored as an empty string.
                if (value == null) this._dbsourcequery = string.Empty;
                else {
                    // The check runs on a lower-cased, trimmed copy, but the original text is what
                    // gets stored. Text that does not start with "select", or that contains
                    // "delete from" or any other listed keyword with its trailing space, is stored
                    // as empty. For example, "SELECT id FROM t" is kept, while "select id from t;
                    // drop table t" becomes empty. The check also runs when GetQuestionFromDataRow
                    // loads a row.
                    string val = value.ToLower().Trim();
                    if (val.StartsWith("select") == false
                    || val.Contains("delete from")
                    || val.Contains("update ")
                    || val.Contains("exec ")
                    || val.Contains("execute ")
                    || val.Contains("drop ")
                    || val.Contains("truncate ")
                    || val.Contains("alter "))
                        this._dbsourcequery = string.Empty;
                    else
                        this._dbsourcequery = value;
                }
            }
        }

        public string DbSourceLabelColumn {
            get {
                return this._dbsourcelabelcolumn;
            }
            set {
                this._dbsourcelabelcolumn = value;
            }
        }

        public string DbSourceValueColumn {
            get {
                return this._dbsourcevaluecolumn;
            }
            set {
                this._dbsourcevaluecolumn = value;
            }
        }

        public string DbAddlMappedFields {
            get {
                return this._dbAddlMappedFields;
            }
            set {
                this._dbAddlMappedFields = value;
            }
        }

        public string DbHiddenSearchFields {
            get {
                return this._dbHiddenSearchFields;
            }
            set {
                this._dbHiddenSearchFields = value;
            }
        }

        public int Ordinal {
            get {
                // An unset ordinal reads as 1. Insert reads the raw _ordinal field instead of this
                // property, because the property would already have turned the marker into 1 and
                // hidden that the ordinal still needs computing.
                if (_ordinal == Int32.MinValue) _ordinal = 1;
                return this._ordinal;
            }
            set {
                this._ordinal = value;
            }
        }

        public string DbProvider {
            get {
                return this._dbProvider;
            }
            set {
                this._dbProvider = value;
            }
        }


        public QuestionChoiceList GetChoices() {
            // Loads choices without a sort.
            return this.GetChoices(string.Empty);
        }

        public QuestionChoiceList GetChoices(string sort) {
            // Choices are loaded once, from QuestionChoiceService for this question. The sort only
            // affects that first load; later calls return the cached list whatever sort they pass.
            if (this._choices == null) {
                QuestionChoice.QuestionChoiceService svc = new QuestionChoice.QuestionChoiceService(this._token);
                this._choices = svc.List(this, sort);
            }
            return this._choices;
        }

        public QuestionAttributeList GetConfigAttributes() {
            // Without a token no service can be built, so the field is returned as is, possibly
            // null. Attributes are selected by this question's SID.
            if (this._attributes == null && this._token != null) {
                QuestionAttributeService svc = new QuestionAttributeService(this._token);
                this._attributes = svc.SelectAllAttributes(this._sid);
            }
            return this._attributes;
        }

        public QuestionLineItemColumnList GetColumns() {
            // Only LineItem questions load columns, and the service lists them by this question's
            // SID. Other types get the field as it stands.
            if (this._columns == null && this.QuestionType == QuestionType.LineItem) {
                QuestionLineItemColumn.QuestionLineItemColumnService svc = new QuestionLineItemColumn.QuestionLineItemColumnService(this._token);
                this._columns = svc.List(this._sid);
            }
            return this._columns;
        }

        public DatabaseConnection GetDatabaseConnection() {
            // Chooses the connection in priority order. A stored DatabaseConnectionSID is looked
            // up first. Otherwise a non-empty DbSourceConnString is combined with DbProvider into
            // a new connection object. Otherwise the fixed workflow-database connection SID is
            // looked up.
            DatabaseConnectionService svc = new DatabaseConnectionService(_token);
            DatabaseConnection con = null;

            if (!string.IsNullOrEmpty(this.DatabaseConnectionSID))
                con = svc.Select(this.DatabaseConnectionSID);
            else if (!string.IsNullOrEmpty(this.DbSourceConnString)) {
                con = svc.CreateDatabaseConnection(DbProvider, DbSourceConnString);
            }
            else
                con = svc.Select("5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a"); // workflow database

            if (con == null) {
                // When the lookup yields null, a connection is built from the provider name of the
                // token's data service, with a null connection string.
                string provider = new DataService(this._token).Provider.Name;
                con = svc.CreateDatabaseConnection(provider, null);
                    
            }

            return con;
        }


        /**
         * QUESTION SERVICE
         *
        */
        public class QuestionService : BaseService {
            /// <summary>
            /// Each method here creates its own DataService from the token, adds its parameters to
            /// that service's provider and runs one or more statements.
            /// </summary>
            public QuestionService(Token t) : base(t) { }

            public QuestionList List(string FormID) {
                // FormID is a form GUID. Page 0 means all pages, and an empty sort falls back to
                // Page,Ordinal in the full overload.
                return this.List(FormID, 0, string.Empty);
            }

            public QuestionList List(string FormID, int PageNumber) {
                return List(FormID, PageNumber, string.Empty);
            }
            public QuestionList List(string FormID, string sort) {
                return List(FormID, 0, sort);
            }
            public DataItemsContainer SearchBoxResults(string question_sid, string keyword, int page, int count, string sort, Instance instance) {
                // No caller parameters are passed, so any named parameter in the query other than
                // @search and the form-field ones is replaced by null.
                return SearchBoxResults(question_sid, keyword, page, count, sort, instance, null);
            }
            public DataItemsContainer SearchBoxResults(string question_sid, string keyword, int page, int count, string sort, Instance instance, object[][] oParams) {
                // This flag is set before the instance is serialized to XML further down. That XML
                // is where the placeholders and form fields are read from.
                instance._donotserialize_relatedreqprops = true;

                // The question is reloaded by SID. The provider and connection-string edits below
                // therefore apply to this copy and its connection object, not to any question the
                // caller holds.
                Question q = this.Select(question_sid)[0];
                DatabaseConnection con = null;
                con = q.GetDatabaseConnection();

                string concatenateStr = "+";
                // Oracle joins strings with || and SQL Server with +. Oracle is assumed when the
                // workflow connection runs on an Oracle data instance, or when the connection's
                // DBProvider contains "oracle" in any case.
                if ((con.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a" && _token.GetDataInstance().Provider.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) != -1) || (!String.IsNullOrEmpty(con.DBProvider) && con.DBProvider.ToLower().Contains("oracle")))
                    concatenateStr = "||";

                // An OleDb or workflow connection whose string names MSDAORA is switched to the
                // native Oracle provider. "Provider=MSDAORA.1;" is cut from both the question's
                // and the connection's strings, and || is used. The SQLOLEDB branch below does the
                // same for SQL Server with +.
                if ((con.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a" || con.DBProvider.Equals("OleDb", StringComparison.OrdinalIgnoreCase)) && con.CustomConnString.IndexOf("Provider=MSDAORA", StringComparison.OrdinalIgnoreCase) != -1) {
                    q.DbProvider = "Oracle";
                    q.DbSourceConnString = q.DbSourceConnString.Replace("Provider=MSDAORA.1;","");
                    con.DBProvider = "Oracle";
                    con.CustomConnString = con.CustomConnString.Replace("Provider=MSDAORA.1;", "");

                    concatenateStr = "||";
                }
                else if ((con.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a" || con.DBProvider.Equals("OleDb", StringComparison.OrdinalIgnoreCase)) && con.CustomConnString.IndexOf("Provider=SQLOLEDB.1;", StringComparison.OrdinalIgnoreCase) != -1) {
                    q.DbProvider = "SQLServer";
                    q.DbSourceConnString = q.DbSourceConnString.Replace("Provider=SQLOLEDB.1;", "");
                    con.DBProvider = "SQLServer";
                    con.CustomConnString = con.CustomConnString.Replace("Provider=SQLOLEDB.1;","");

                    concatenateStr = "+";
                }


                // Turns quoted @search patterns into concatenations so the keyword can be bound as
                // a parameter. With +, '@search%' becomes @search + '%', '%@search%' becomes '%' +
                // @search + '%', and '@search' becomes @search. The '@search%' rule runs first but
                // cannot touch '%@search%', because that text has % before the @.
                string searchquery = q.DbSourceQuery.Replace("'@search%'", "@search " + concatenateStr + " '%'").Replace("'%@search%'", "'%' " + concatenateStr + " @search " + concatenateStr + " '%'").Replace("'%@search%", "'%' " + concatenateStr + " @search").Replace("'@search'", "@search");

                // The query becomes the body of a one-template XSLT 1.0 stylesheet with text
                // output, so running it against the instance XML yields plain query text.
                string strGraft = @"<?xml version=""1.0"" encoding=""utf-8""?><xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""><xsl:output method=""text"" /><xsl:template match=""/"">";
                string endGraft = "</xsl:template></xsl:stylesheet>";

                // The lazy match takes each {...} on its own, so "{A.B} and {C}" gives two matches
                // rather than one spanning both.
                Regex re = new Regex("{.*?}", RegexOptions.IgnoreCase);

                string formsearchquery = searchquery;

                // & is escaped before > and < so the SQL is valid XML inside the stylesheet.
                // Escaping & last would re-escape the ampersands of &gt; and &lt;.
                formsearchquery = formsearchquery.Replace("&", "&amp;");
                formsearchquery = formsearchquery.Replace(">", "&gt;");
                formsearchquery = formsearchquery.Replace("<", "&lt;");

                // Each placeholder becomes an xsl:value-of with dots turned into slashes. For
                // example, {Request.Form.Name} becomes <xsl:value-of select="Request/Form/Name"
                // />.
                formsearchquery = re.Replace(formsearchquery, m => m.Value.Replace("{", "<xsl:value-of select=\"").Replace("}", "\" />").Replace(".", "/"));

                // Points paths at the serialized Instance root and makes ID an attribute step.
                // Request/Form/Name becomes Instance/Form/Name, and Request/ID becomes
                // Instance/@ID. Both replacements act on the whole query text, not only inside the
                // placeholders.
                formsearchquery = formsearchquery.Replace("Request/", "Instance/").Replace("/ID", "/@ID");
                List<string> formFields = new List<string>();
                // Replaces the value-of elements with @formfieldN names and collects their paths
                // in formFields in order, so list index N matches @formfieldN.
                formsearchquery = BindFormPlaceholders(formsearchquery, concatenateStr, formFields);

                XmlDocument xslDoc = new XmlDocument();
                // The stylesheet is built after binding, so for placeholders already replaced the
                // transform only turns the escaped query text back into plain text.
                xslDoc.LoadXml(strGraft + formsearchquery + endGraft);
                MemoryStream ms_Query = new MemoryStream();
                // The serialized instance is the input of the transform and also the document each
                // form-field path is later evaluated against.
                XmlDocument xmlInstance = BaseService.SerializeToDoc(instance);
                XmlTextWriter writer = new XmlTextWriter(ms_Query, System.Text.Encoding.UTF8);
                System.Xml.Xsl.XslCompiledTransform xsl = new System.Xml.Xsl.XslCompiledTransform();
                xsl.Load(xslDoc);
                xsl.Transform(xmlInstance, writer);
                writer.Flush();
                // The stream is rewound so the reader starts at the transformed text rather than
                // at its end.
                ms_Query.Position = 0;
                searchquery = new StreamReader(ms_Query).ReadToEnd();
                // Line breaks become spaces, and the entity replacements map any escaped text left
                // in the output back to characters.
                searchquery = searchquery.Replace("\r\n", " ");
                searchquery = searchquery.Replace("&gt;", ">");
                searchquery = searchquery.Replace("&lt;", "<");
                searchquery = searchquery.Replace("&amp;", "&");

                DataTable dt = new DataTable();

                // reParams matches every @name token and reParams2 only @search, in any case. The
                // difference between their counts tells whether the query names parameters other
                // than the keyword.
                Regex reParams = new Regex("@[a-zA-Z0-9_]*", RegexOptions.IgnoreCase);
                Regex reParams2 = new Regex("@search", RegexOptions.IgnoreCase);

                // With no caller parameters, every @name other than @search (any case) or one
                // starting with @formfield becomes the literal null. For example, "where dept =
                // @dept and name like @search + '%'" becomes "where dept = null and name like
                // @search + '%'". Form-field names count toward the difference but are kept.
                if (reParams.Matches(searchquery).Count - reParams2.Matches(searchquery).Count > 0 && (oParams == null || oParams.Length == 0)) {
                    //There are params in the query that are not in the oParams. If oParams are supplied, can't really know for sure what the params are in advance. 
                    //Best to null these out.
                    searchquery = reParams.Replace(searchquery, m => m.Value.ToLowerInvariant() == "@search" || m.Value.StartsWith("@formfield") ? m.Value : "null");
                }
                // Form-field values are appended after any caller parameters as {name, "String",
                // value} triples. Each value is the string result of its path evaluated against
                // the instance XML, such as string(Instance/Form/Name).
                oParams = (oParams ?? new object[0][]).Concat(formFields.Select((f, i) => new object[] { "@formfield" + i, "String", xmlInstance.CreateNavigator().Evaluate("string(" + f + ")") })).ToArray();

                DatabaseConnectionService dbsvc = new DatabaseConnectionService(this._token);
                try {
                    // A connection with its own connection string gets a provider chosen by type,
                    // after the matching provider="..." clause is stripped. SQL Server is chosen
                    // from the connection's DBProvider and Oracle from the question's DbProvider.
                    // Everything else is treated as OleDb, which also becomes DBProvider when none
                    // is set.
                    if (!string.IsNullOrEmpty(con.CustomConnString)) {
                        Obvetro.DataService.Provider p = null;
                        if (con.DBProvider.ToLower().Contains("sqlserver")) {
                            // The SQL Server pattern has no spaces around =, while the Oracle and
                            // OleDb patterns expect spaces. All three match case-insensitively.
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider=\"sqlserver\";", "", RegexOptions.IgnoreCase);
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        }
                        else if (q.DbProvider.ToLower().Contains("oracle")) {
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider = \"oracle\";", "", RegexOptions.IgnoreCase);
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        }
                        else {
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider = \"oledb\";", "", RegexOptions.IgnoreCase);
                            if (string.IsNullOrEmpty(con.DBProvider))
                                con.DBProvider = "OleDb";
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        };

                        // This path connects and creates the command before binding, then passes
                        // the query text again to DataTable.
                        p.Connect();
                        p.CreateCommand(searchquery);
                        // The keyword is always bound as @search, even when the query text does
                        // not contain it.
                        p.AddParameter("@search", DbType.String, keyword);
                        if (oParams != null) {
                            foreach (object[] param in oParams) {
                                // Only parameters whose name occurs in the query text, compared
                                // case-insensitively, are bound. Each type name is parsed into a
                                // DbType.
                                if (searchquery.IndexOf(param[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                    p.AddParameter(param[0] as string, Obvetro.ObjConversionService.DiscreteFunctions.ParseDbType(param[1] as string), param[2]);
                            }
                        }
                        dt = p.DataTable(searchquery);
                    }
                    else {
                        // Connections without their own string use the provider built from the
                        // connection object and bind the same parameters.
                        Obvetro.DataService.Provider svc = dbsvc.GetDatabaseConnectionProvider(con);
                        svc.AddParameter("@search", DbType.String, keyword);
                        if (oParams != null) {
                            foreach (object[] param in oParams) {
                                if (searchquery.IndexOf(param[0] as string, StringComparison.OrdinalIgnoreCase) != -1)
                                    svc.AddParameter(param[0] as string, Obvetro.ObjConversionService.DiscreteFunctions.ParseDbType(param[1] as string), param[2]);
                            }
                        }
                        dt = svc.DataTable(searchquery);
                    }


                    // Row 0 holds the column names, and rows 1 to n hold data with DBNull turned
                    // into null. Two result rows over three columns give three arrays of three
                    // items.
                    object[][] arrRows = new object[dt.Rows.Count + 1][];
                    object[] cols = new object[dt.Columns.Count];
                    for (int j = 0; j < dt.Columns.Count; j++) {
                        cols[j] = dt.Columns[j].ColumnName;
                    }
                    arrRows[0] = cols;
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        arrRows[i + 1] = dt.Rows[i].ItemArray.Select(o => o != DBNull.Value ? o : null).ToArray();
                    }

                    // Each column gets a three-slot info array. Slot 2 is "hidden" when the column
                    // name appears in the comma-separated DbHiddenSearchFields (case-insensitive,
                    // untrimmed). Otherwise slot 1 is "date" for DateTime columns. Slot 0 is left
                    // null, and a hidden date column is marked only as hidden.
                    object[][] ColumnInfo = new object[dt.Columns.Count][];
                    for (int i=0; i < dt.Columns.Count; i++) {
                        DataColumn dc = dt.Columns[i];
                        string sIsHidden = q.DbHiddenSearchFields.Split(",".ToCharArray()).FirstOrDefault(hc => hc.Equals(dc.ColumnName, StringComparison.OrdinalIgnoreCase));
                        object[] ColumnInfoSection = new object[3];
                        if (sIsHidden != null) {
                            //Hidden column
                            ColumnInfoSection[2] = "hidden";
                        }
                        else if (dc.DataType == typeof(System.DateTime)) {
                            //Date column
                            ColumnInfoSection[1] = "date";
                        }
                        ColumnInfo[i] = ColumnInfoSection;
                    }
                    // TotalItemCnt is the number of data rows, not counting the header row.
                    return new DataItemsContainer() { ColumnInfo = ColumnInfo, ColumnHeaders = true, Items = arrRows, TotalItemCnt = dt.Rows.Count };
                }
                catch (Exception ex) {
                    // Failures inside the try are rethrown with a message naming the search-box
                    // question, keeping the original as the inner exception. Failures before the
                    // try, such as a stylesheet that will not load, propagate as they are.
                    throw new Exception("There was a problem executing the query for this search-box question: " + ex.Message, ex);
                }
            }

            public QuestionList List(string FormID, int PageNumber, string sort) {
                // An empty sort becomes Page,Ordinal. The SQL already orders by page and ordinal,
                // and DynamicComparer then applies the requested property order in memory.
                if (sort == string.Empty) sort = "Page,Ordinal";
                QuestionList temp = new QuestionList();
                DataService ds = new DataService(this._token);
                DataTable rows = new DataTable();
                ds.Provider.AddParameter("@form_guid", DbType.Guid, FormID);
                string query = @"select QUESTION_GUID, QUESTION_ID, CLIENT_ID,FORM_GUID,  QUESTION_TYPE_ID, LABEL, REQUIRED, MAXLENGTH, HELP, VALIDATOR_REGEX, VALIDATOR_MESSAGE, ORDINAL, DATABASE_CONNECTION_GUID, DB_SOURCE_CONN_STRING, DB_SOURCE_LABEL_COL, DB_SOURCE_VALUE_COL, DB_ADDL_MAPPED_FIELDS, DB_HIDDEN_SEARCH_FIELDS, DB_PROVIDER, DB_SOURCE_QUERY, PAGE, SECTION, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY from QUESTION where form_guid = @form_guid and deleted_date is null ";
                // Page 0 means every page; any other number adds a page filter.
                if (PageNumber != 0) {
                    query += "and page = @page_number ";
                    ds.Provider.AddParameter("@page_number", DbType.Int32, PageNumber);
                }
                query += "order by page,ordinal";
                try {
                    rows = ds.Provider.DataTable(query);
                    foreach (DataRow row in rows.Rows) {
                        Question q = GetQuestionFromDataRow(row);
                        temp.Add(q);
                    }
                }
                catch (Exception ex) {
                    // Query errors are logged, and the questions read so far are returned,
                    // possibly none.
                    LogError(ex, query);
                }
                DynamicComparer<Question> cmp = new DynamicComparer<Question>(sort);
                temp.Sort(cmp.Compare);
                return temp;
            }

            /* Returns the Line Item Summary element for the given line item. */
            public Question GetLineItemSumFromLineItem(string line_item_sid) {
                // Finds the summary question whose QuestionToSum attribute points at the given
                // line item. Live attributes are searched first; if none match, soft-deleted
                // attributes are accepted too.
                Question q = GetLineItemSumFromLineItem(line_item_sid, false);
                if (q == null) {
                    return this.GetLineItemSumFromLineItem(line_item_sid, true);
                }
                return q;
            }


            private Question GetLineItemSumFromLineItem(string line_item_sid, bool allowDeleted) {
                QuestionList temp = new QuestionList();
                DataTable rows = new DataTable();
                DataService ds = new DataService(this._token);
                string query = @"select QUESTION.QUESTION_GUID, QUESTION.QUESTION_ID, QUESTION.CLIENT_ID,QUESTION.FORM_GUID,  QUESTION.QUESTION_TYPE_ID, QUESTION.LABEL, QUESTION.REQUIRED, QUESTION.MAXLENGTH, QUESTION.HELP, QUESTION.VALIDATOR_REGEX, QUESTION.VALIDATOR_MESSAGE, QUESTION.ORDINAL, QUESTION.DATABASE_CONNECTION_GUID, QUESTION.DB_SOURCE_CONN_STRING, QUESTION.DB_SOURCE_LABEL_COL, QUESTION.DB_SOURCE_VALUE_COL, QUESTION.DB_ADDL_MAPPED_FIELDS, QUESTION.DB_HIDDEN_SEARCH_FIELDS, QUESTION.DB_PROVIDER, QUESTION.DB_SOURCE_QUERY, QUESTION.PAGE, QUESTION.SECTION, QUESTION.CREATED_DATE, QUESTION.CREATED_BY, QUESTION.MODIFIED_DATE, QUESTION.MODIFIED_BY, QUESTION.DELETED_DATE, QUESTION.DELETED_BY from QUESTION, QUESTION_ATTRIBUTE ";
                // Joins each question to the attribute whose value is the line item GUID. On the
                // first pass only the attribute's deleted date is checked.
                query += " WHERE QUESTION.QUESTION_GUID = QUESTION_ATTRIBUTE.QUESTION_GUID and  QUESTION_ATTRIBUTE.ATTRIBUTE_VALUE = @question_guid " +
                            " and  QUESTION_ATTRIBUTE.ATTRIBUTE_KEY = 'QuestionToSum'";

                if (!allowDeleted)
                    query += " AND QUESTION_ATTRIBUTE.DELETED_DATE IS NULL";
                ds.Provider.AddParameter("@question_guid", DbType.Guid, line_item_sid);
                // Newest first, so the single result taken below is the most recently created
                // summary.
                query += " ORDER BY QUESTION.CREATED_DATE DESC";
                try {
                    rows = ds.Provider.DataTable(query);
                    // No match returns null, which makes the public overload retry with deleted
                    // attributes.
                    if (rows.Rows == null || rows.Rows.Count == 0) return null;
                    foreach (DataRow row in rows.Rows) {
                        Question q = GetQuestionFromDataRow(row);
                        temp.Add(q);
                    }
                }
                catch (Exception ex) {
                    LogError(ex, query);
                }
                return temp[0];
            }
            public string FormatLineItemValue(string sValue, string sFormat) {
                // Null or empty input is returned unchanged.
                if (string.IsNullOrEmpty(sValue))
                    return sValue;

                string sReturn = sValue;

                try {
                    // TEXT, INTEGER, DECIMAL and unknown formats return at once, skipping the sign
                    // handling below. INTEGER rounds to whole numbers with group separators, and
                    // DECIMAL to two places: "1234.567" becomes "1,234.57" under a culture using
                    // those separators. Parsing and formatting follow the current culture.
                    switch (sFormat) {
                        case "TEXT":
                            return sValue;

                        case "INTEGER":
                            return decimal.Parse(sValue).ToString("#,##0");

                        case "DECIMAL":
                            return decimal.Parse(sValue).ToString("#,##0.00");

                        case "WHOLEDOLLAR":
                            sReturn = "$" + decimal.Parse(sValue).ToString("#,##0"); ;
                            break;

                        case "DECIMALDOLLAR":
                            // Only this case strips $ and commas before parsing, so "$1,234.5"
                            // becomes "$1,234.50". In the other numeric cases a $ sign fails to
                            // parse and yields "Invalid Entry".
                            sValue = sValue.Replace("$", "").Replace(",", "");
                            sReturn = "$" + decimal.Parse(sValue).ToString("#,##0.00");
                            break;

                        case "WHOLEGBP":
                            sReturn = "£" + decimal.Parse(sValue).ToString("#,##0"); ;
                            break;

                        default:
                            return sValue;
                    }


                    // Moves a minus sign in front of the currency symbol. "-1500" as WHOLEDOLLAR
                    // formats to "$-1,500" and ends as "-$1,500".
                    if (sReturn.IndexOf('-') > -1) {
                        sReturn = "-" + sReturn.Replace("-", "");
                    }

                    return sReturn;

                }
                catch (Exception) {
                    // Any parse failure returns the literal "Invalid Entry" instead of throwing.
                    return "Invalid Entry";
                }
            }



            /* Returns the Line Item element for the given line item summary. */
            public Question GetLineItemFromLineItemSum(string line_item_sum_sid) {
                // Works in the reverse direction of GetLineItemSumFromLineItem. The QuestionToSum
                // attribute belongs to the given summary question, and its value is joined to the
                // line item's QUESTION_GUID. No deleted date is checked and no order is set, so
                // with several rows the first returned is used; none returns null.
                QuestionList temp = new QuestionList();
                DataTable rows = new DataTable();
                DataService ds = new DataService(this._token);
                string query = @"select QUESTION.QUESTION_GUID, QUESTION.QUESTION_ID, QUESTION.CLIENT_ID,QUESTION.FORM_GUID,  QUESTION.QUESTION_TYPE_ID, QUESTION.LABEL, QUESTION.REQUIRED, QUESTION.MAXLENGTH, QUESTION.HELP, QUESTION.VALIDATOR_REGEX, QUESTION.VALIDATOR_MESSAGE, QUESTION.ORDINAL, QUESTION.DATABASE_CONNECTION_GUID, QUESTION.DB_SOURCE_CONN_STRING, QUESTION.DB_SOURCE_LABEL_COL, QUESTION.DB_SOURCE_VALUE_COL, QUESTION.DB_ADDL_MAPPED_FIELDS, QUESTION.DB_HIDDEN_SEARCH_FIELDS, QUESTION.DB_PROVIDER, QUESTION.DB_SOURCE_QUERY, QUESTION.PAGE, QUESTION.SECTION, QUESTION.CREATED_DATE, QUESTION.CREATED_BY, QUESTION.MODIFIED_DATE, QUESTION.MODIFIED_BY, QUESTION.DELETED_DATE, QUESTION.DELETED_BY from QUESTION, QUESTION_ATTRIBUTE ";
                query += " WHERE QUESTION_ATTRIBUTE.QUESTION_GUID = @question_guid " +
                            " and  QUESTION_ATTRIBUTE.ATTRIBUTE_VALUE = QUESTION.QUESTION_GUID " +
                            " and  QUESTION_ATTRIBUTE.ATTRIBUTE_KEY = 'QuestionToSum'";
                ds.Provider.AddParameter("@question_guid", DbType.Guid, line_item_sum_sid);
                try {
                    rows = ds.Provider.DataTable(query);
                    if (rows.Rows == null || rows.Rows.Count == 0) return null;
                    foreach (DataRow row in rows.Rows) {
                        Question q = GetQuestionFromDataRow(row);
                        temp.Add(q);
                    }
                }
                catch (Exception ex) {
                    LogError(ex, query);
                }
                return temp[0];
            }


            public Question GetQuestion(string sid) {
                // Returns null when no live question has this SID, whereas GetQuestionByClientID
                // takes element 0 of its list.
                return Select(sid, string.Empty, string.Empty, 0).FirstOrDefault();
            }

            public Question GetQuestionByClientID(string clientid, string formid) {
                return this.Select(formid, clientid)[0];
            }

            public QuestionList Select(string sid) {
                // The Select overloads pass empty strings or 0 for the filters they do not use,
                // and the private Select treats those as absent.
                return Select(sid, string.Empty, string.Empty, 0);
            }
            public QuestionList Select(long localid) {
                return Select(string.Empty, string.Empty, string.Empty, localid);
            }
            public QuestionList Select(string formid, string clientid) {
                return Select(string.Empty, formid, clientid, 0);
            }
            QuestionList Select(string sid, string formid, string clientid, long localid) {
                QuestionList temp = new QuestionList();
                DataService ds = new DataService(this._token);
                DataTable rows = new DataTable();
                string query = @"select QUESTION_GUID, QUESTION_ID, CLIENT_ID,FORM_GUID,  QUESTION_TYPE_ID, LABEL, REQUIRED, MAXLENGTH, HELP, VALIDATOR_REGEX, VALIDATOR_MESSAGE, ORDINAL, DATABASE_CONNECTION_GUID, DB_SOURCE_CONN_STRING, DB_SOURCE_LABEL_COL, DB_SOURCE_VALUE_COL, DB_ADDL_MAPPED_FIELDS, DB_HIDDEN_SEARCH_FIELDS, DB_PROVIDER, DB_SOURCE_QUERY, PAGE, SECTION, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY from QUESTION where deleted_date is null";
                // Each non-empty filter adds an AND clause and its parameter. With all filters
                // empty, every live question is returned; soft-deleted rows are always excluded.
                if (sid != string.Empty) {
                    query += " and QUESTION_GUID = @question_guid";
                    ds.Provider.AddParameter("@question_guid", DbType.Guid, sid);
                }
                if (formid != string.Empty) {
                    query += " and form_guid = @form_guid";
                    ds.Provider.AddParameter("@form_guid", DbType.Guid, formid);
                }
                if (clientid != string.Empty) {
                    query += " and client_id = @client_id";
                    ds.Provider.AddParameter("@client_id", DbType.String, clientid);
                }
                if (localid != 0) {
                    query += " and question_id = @question_id";
                    ds.Provider.AddParameter("@question_id", DbType.Int64, localid);
                }

                try {
                    rows = ds.Provider.DataTable(query);
                    foreach (DataRow row in rows.Rows) {
                        Question q = GetQuestionFromDataRow(row);
                        temp.Add(q);
                    }
                }
                catch (Exception ex) {
                    // Errors are logged, and an empty or partial list is returned.
                    LogError(ex, query);
                }
                return temp;
            }

            public object Insert(Question question) {
                // A plain insert places the question on its form page layout and keeps any ordinal
                // already set.
                return this.Insert(question, true, false);
            }

            public object Insert(Question question, bool addToLayout) {
                return this.Insert(question, addToLayout, false);
            }

            public object InsertCopy(Question question) {
                // A copy also goes onto the layout and always gets a fresh ordinal at the end of
                // the form.
                return this.Insert(question, true, true);
            }

            public object Insert(Question question, bool addToLayout, bool isCopy) {
                DataService ds = new DataService(this._token);
                question._token = this._token;
                string query = string.Empty;

                // Numbers the question within its form. If the form's highest QUESTION_ID is 7 and
                // the question's ID is 0, it becomes 8; an ID of 12 is kept. A form with no
                // questions returns DBNull, and the ID is left as it is.
                query = @"select MAX(question_id) maxid from question where 
                    form_guid = @form_guid";
                ds.Provider.AddParameter("@form_guid", DbType.Guid, question.FormSID);
                object val = ds.Provider.GetScalar(query);
                if (val.GetType().FullName != "System.DBNull") {
                    int i = Int32.Parse(val.ToString());
                    ds.Provider.Parameters.Clear();
                    if (i >= question.ID) {
                        question.ID = i + 1;
                    }
                }



                // Reads the raw field so the unset marker is visible. For an unset ordinal or a
                // copy, the form's highest ordinal plus one is used, so 5 becomes 6. If the lookup
                // or the parse fails, the ordinal is 1.
                if (question._ordinal == Int32.MinValue | isCopy) {
                    try {
                        query = @"select max(ordinal) from question where form_guid = @FORM_GUID";
                        ds.Provider.AddParameter("@FORM_GUID", DbType.Guid, question.FormSID);
                        question.Ordinal = Int32.Parse(ds.Provider.GetSingleItem(query)) + 1;
                    }
                    catch {
                        question.Ordinal = 1;
                    }
                }

                query = @"INSERT INTO Question (QUESTION_GUID, QUESTION_ID, CLIENT_ID,FORM_GUID, QUESTION_TYPE_ID, LABEL, REQUIRED, MAXLENGTH, HELP, VALIDATOR_REGEX, VALIDATOR_MESSAGE, ORDINAL, DATABASE_CONNECTION_GUID, DB_SOURCE_CONN_STRING, DB_SOURCE_LABEL_COL, DB_SOURCE_VALUE_COL, DB_ADDL_MAPPED_FIELDS, DB_HIDDEN_SEARCH_FIELDS,DB_SOURCE_QUERY, DB_PROVIDER, PAGE, SECTION, CREATED_DATE, CREATED_BY) 
                                            VALUES(@QUESTION_GUID, @QUESTION_ID, @CLIENT_ID,@FORM_GUID, @QUESTION_TYPE_ID, @LABEL, @REQUIRED, @MAXLENGTH, @HELP, @VALIDATOR_REGEX, @VALIDATOR_MESSAGE, @ORDINAL, @DATABASE_CONNECTION_GUID, @DB_SOURCE_CONN_STRING, @DB_SOURCE_LABEL_COL, @DB_SOURCE_VALUE_COL, @DB_ADDL_MAPPED_FIELDS, @DB_HIDDEN_SEARCH_FIELDS, @DB_SOURCE_QUERY, @DB_PROVIDER,  @PAGE, @SECTION, @CREATED_DATE, @CREATED_BY)";

                ds.Provider.AddParameter("@QUESTION_GUID", DbType.Guid, question.SID);
                ds.Provider.AddParameter("@QUESTION_ID", DbType.String, question.ID);
                // ClientID is read after the ID may have been raised, so a derived value such as
                // "Q8" reflects the final number.
                ds.Provider.AddParameter("@CLIENT_ID", DbType.String, question.ClientID);
                ds.Provider.AddParameter("@FORM_GUID", DbType.Guid, question.FormSID);
                ds.Provider.AddParameter("@QUESTION_TYPE_ID", DbType.String, question.QuestionType);
                ds.Provider.AddParameter("@LABEL", DbType.String, question.Label);
                ds.Provider.AddParameter("@REQUIRED", DbType.Int32, question.Required == YesNo.Yes ? 1 : 0);
                ds.Provider.AddParameter("@MAXLENGTH", DbType.Int32, question.Maxlength);
                ds.Provider.AddParameter("@HELP", DbType.String, question.Help);
                ds.Provider.AddParameter("@VALIDATOR_REGEX", DbType.String, question.ValidatorRegex);
                ds.Provider.AddParameter("@VALIDATOR_MESSAGE", DbType.String, question.ValidatorMessage);
                ds.Provider.AddParameter("@ORDINAL", DbType.Int32, question.Ordinal);
                ds.Provider.AddParameter("@DATABASE_CONNECTION_GUID", DbType.Guid, question.DatabaseConnectionSID);
                ds.Provider.AddParameter("@DB_SOURCE_CONN_STRING", DbType.String, question.DbSourceConnString);
                ds.Provider.AddParameter("@DB_SOURCE_QUERY", DbType.String, question.DbSourceQuery);
                ds.Provider.AddParameter("@DB_SOURCE_LABEL_COL", DbType.String, question.DbSourceLabelColumn);
                ds.Provider.AddParameter("@DB_SOURCE_VALUE_COL", DbType.String, question.DbSourceValueColumn);
                // Spaces are removed from the two column lists, so "Name, Dept" is saved as
                // "Name,Dept". Empty lists are saved as NULL.
                ds.Provider.AddParameter("@DB_ADDL_MAPPED_FIELDS", DbType.String, (!string.IsNullOrEmpty(question.DbAddlMappedFields)) ? question.DbAddlMappedFields.Replace(" ", "") : null);
                ds.Provider.AddParameter("@DB_HIDDEN_SEARCH_FIELDS", DbType.String, (!string.IsNullOrEmpty(question.DbHiddenSearchFields)) ? question.DbHiddenSearchFields.Replace(" ", "") : null);
                ds.Provider.AddParameter("@DB_PROVIDER", DbType.String, question.DbProvider);
                // Page 0 is saved as 1.
                ds.Provider.AddParameter("@PAGE", DbType.Int32, question.Page == 0 ? 1 : question.Page);
                ds.Provider.AddParameter("@SECTION", DbType.String, question.Section);
                ds.Provider.AddParameter("@CREATED_DATE", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@CREATED_BY", DbType.Guid, this._token.UserID);
                int result = 0;
                try {
                    result = ds.Provider.ExecuteNonQuery(query);
                }
                catch (Exception ex) {
                    LogError(ex, query);
                    // Insert errors are logged and rethrown, so the caller sees the failure.
                    throw;
                }
                // Follow-up work runs only when a row was written. It logs history and updates the
                // form's modified date. When requested, it also appends the question to its page's
                // layout and refreshes the FormList cache dependency if that cache is enabled.
                if (result > 0) {
                    BaseService.LogHistory(this._token, question, ObjectHistoryAction.Insert);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", question.FormSID);
                    if (addToLayout) {
                        question._token = this._token;
                        FormPage.FormPageService svc = new FormPage.FormPageService(this._token, question.FormSID, question.Page);
                        svc.AppendToLayout(question);
                        if (IsCacheEnabled(CacheSettingKey.FormList)) {
                            UpdateDependency(CacheSettingKey.FormList, "Insert");
                        }
                    }
                }
                // The same object is returned, now carrying the token and the ID and ordinal
                // chosen above.
                return question;
            }

            public int Update(Question question) {
                // Rewrites every editable column. QUESTION_ID, CLIENT_ID, FORM_GUID and the
                // created fields are left as they are.
                string query = @"UPDATE Question set  QUESTION_TYPE_ID = @QUESTION_TYPE_ID, LABEL = @LABEL, REQUIRED = @REQUIRED, MAXLENGTH = @MAXLENGTH, HELP = @HELP, VALIDATOR_REGEX = @VALIDATOR_REGEX, VALIDATOR_MESSAGE = @VALIDATOR_MESSAGE, ORDINAL = @ORDINAL, DATABASE_CONNECTION_GUID = @DATABASE_CONNECTION_GUID, DB_SOURCE_CONN_STRING = @DB_SOURCE_CONN_STRING, DB_SOURCE_LABEL_COL = @DB_SOURCE_LABEL_COL, DB_SOURCE_VALUE_COL = @DB_SOURCE_VALUE_COL, DB_ADDL_MAPPED_FIELDS = @DB_ADDL_MAPPED_FIELDS,  DB_HIDDEN_SEARCH_FIELDS = @DB_HIDDEN_SEARCH_FIELDS,  DB_PROVIDER = @DB_PROVIDER,  DB_SOURCE_QUERY = @DB_SOURCE_QUERY, PAGE = @PAGE, SECTION = @SECTION, MODIFIED_DATE = @MODIFIED_DATE, MODIFIED_BY = @MODIFIED_BY where QUESTION_GUID = @QUESTION_GUID";
                DataService ds = new DataService(this._token);
                ds.Provider.AddParameter("@QUESTION_GUID", DbType.Guid, question.SID);
                ds.Provider.AddParameter("@QUESTION_TYPE_ID", DbType.String, question.QuestionType);
                ds.Provider.AddParameter("@LABEL", DbType.String, question.Label);
                ds.Provider.AddParameter("@REQUIRED", DbType.Int32, question.Required == YesNo.Yes ? 1 : 0);
                ds.Provider.AddParameter("@MAXLENGTH", DbType.Int32, question.Maxlength);
                ds.Provider.AddParameter("@HELP", DbType.String, question.Help);
                ds.Provider.AddParameter("@VALIDATOR_REGEX", DbType.String, question.ValidatorRegex);
                ds.Provider.AddParameter("@VALIDATOR_MESSAGE", DbType.String, question.ValidatorMessage);
                ds.Provider.AddParameter("@ORDINAL", DbType.Int32, question.Ordinal);
                ds.Provider.AddParameter("@DATABASE_CONNECTION_GUID", DbType.Guid, question.DatabaseConnectionSID);
                ds.Provider.AddParameter("@DB_SOURCE_CONN_STRING", DbType.String, question.DbSourceConnString);
                ds.Provider.AddParameter("@DB_SOURCE_QUERY", DbType.String, question.DbSourceQuery);
                ds.Provider.AddParameter("@DB_SOURCE_LABEL_COL", DbType.String, question.DbSourceLabelColumn);
                ds.Provider.AddParameter("@DB_SOURCE_VALUE_COL", DbType.String, question.DbSourceValueColumn);
                ds.Provider.AddParameter("@DB_ADDL_MAPPED_FIELDS", DbType.String, (!string.IsNullOrEmpty(question.DbAddlMappedFields)) ? question.DbAddlMappedFields.Replace(" ", "") : null);
                ds.Provider.AddParameter("@DB_HIDDEN_SEARCH_FIELDS", DbType.String, (!string.IsNullOrEmpty(question.DbHiddenSearchFields)) ? question.DbHiddenSearchFields.Replace(" ", "") : null);
                ds.Provider.AddParameter("@DB_PROVIDER", DbType.String, question.DbProvider);
                ds.Provider.AddParameter("@PAGE", DbType.Int32, question.Page == 0 ? 1 : question.Page);
                ds.Provider.AddParameter("@SECTION", DbType.String, question.Section);
                ds.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, this._token.UserID);

                int result = 0;
                try {
                    result = ds.Provider.ExecuteNonQuery(query);
                }
                catch (Exception ex) {
                    LogError(ex, query);
                    // Errors are logged and thrown again. History and the form date are written
                    // only if a row changed, and the affected row count is returned.
                    throw ex;
                }
                if (result > 0) {
                    BaseService.LogHistory(this._token, question, ObjectHistoryAction.Update);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", question.FormSID);
                }
                return result;
            }

            public int UpdateQuestionBasics(Question question) {
                // Changes only label, ordinal, page and the required flag. Unlike Update, a
                // database error is logged but not rethrown, and the method then returns 0.
                string query = @"UPDATE Question set  LABEL = @LABEL, ORDINAL = @ORDINAL, PAGE = @PAGE, REQUIRED = @REQUIRED, MODIFIED_DATE = @MODIFIED_DATE, MODIFIED_BY = @MODIFIED_BY where QUESTION_GUID = @QUESTION_GUID";
                DataService ds = new DataService(this._token);
                ds.Provider.AddParameter("@QUESTION_GUID", DbType.Guid, question.SID);
                ds.Provider.AddParameter("@LABEL", DbType.String, question.Label);
                ds.Provider.AddParameter("@ORDINAL", DbType.Int32, question.Ordinal);
                ds.Provider.AddParameter("@PAGE", DbType.Int32, question.Page == 0 ? 1 : question.Page);
                ds.Provider.AddParameter("@REQUIRED", DbType.Int32, question.Required == YesNo.Yes ? 1 : 0);
                ds.Provider.AddParameter("@MODIFIED_DATE", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@MODIFIED_BY", DbType.Guid, this._token.UserID);

                int result = 0;
                try {
                    result = ds.Provider.ExecuteNonQuery(query);
                }
                catch (Exception ex) {
                    LogError(ex, query);
                }
                if (result > 0) {
                    BaseService.LogHistory(this._token, question, ObjectHistoryAction.Update);
                    SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", question.FormSID);
                }
                return result;
            }

            public int Delete(Question question) {
                DataService ds = new DataService(this._token);
                ds.Provider.DisposeParameters = false;
                List<string> queryList = new List<string>();
                // Task attributes whose value matches this question's SID, under the keys
                // "Question ID", "Prefill Field" or "Paramters", block the delete.
                TaskAttributeService taskAttrSvc = new TaskAttributeService(_token);
                TaskAttributeList taskAttrList = taskAttrSvc.ListValueMatches("Question ID", question.SID);
                taskAttrList.AddRange(taskAttrSvc.ListValueMatches("Prefill Field", question.SID));
                //need to account for something in the parameters xml like {Request.Form.SOMEGUID}.  
                taskAttrList.AddRange(taskAttrSvc.ListValueMatches("Paramters", question.SID));
                // Builds one message naming each referencing task and its process, then throws it,
                // so nothing is deleted. For "Question ID", the wording depends on whether the
                // task is a Form task.
                if (taskAttrList.Count > 0) {
                    Task.TaskService taskSvc = new Task.TaskService(_token);
                    Process.ProcessService procSvc = new Process.ProcessService(_token);
                    string taskinUse = "This question cannot be deleted due to the following: ";
                    Task task = null;
                    for (var index = 0; index < taskAttrList.Count; index++) {
                        if (taskAttrList[index].KeyID == "Prefill Field") {
                            taskinUse += "It is used to as a pre-fill value in the Task: ";
                            task = taskSvc.Select(taskAttrList[index].TaskID)[0];
                            taskinUse += task.Name + " in the Process: " + procSvc.Select(task.ProcessID)[0].Name + "." + Environment.NewLine;
                        }
                        else if (taskAttrList[index].KeyID == "Question ID") {
                            task = taskSvc.Select(taskAttrList[index].TaskID)[0];
                            if (task.TaskTypeName == "Form") {
                                taskinUse += "It is used as a pre-fill destination in the Task: ";
                            }
                            else {
                                taskinUse += "It is used as a parameter in the Task: ";
                            }
                            taskinUse += task.Name + " in the Process: " + procSvc.Select(task.ProcessID)[0].Name + "." + Environment.NewLine;
                        }
                            else if (taskAttrList[index].KeyID == "Paramters") {
                                taskinUse += "This question is used as a parameter in the Task: ";
                                task = taskSvc.Select(taskAttrList[index].TaskID)[0];
                                taskinUse += task.Name + " in the Process: " + procSvc.Select(task.ProcessID)[0].Name;
                            }
                        }
                    throw new Exception(taskinUse);
                }

                // Soft delete: the question, its PROCESS_TASK_TCONDITION and
                // PROCESS_TASK_RCONDITION rows with FIELD_TYPE Task_Input, its choices and its
                // attributes all get DELETED_DATE and DELETED_BY. No rows are removed.
                if (taskAttrList.Count == 0) {
                    queryList.Add(@"UPDATE Question set
                                 DELETED_DATE = @DELETED_DATE,
                                DELETED_BY = @DELETED_BY where QUESTION_GUID = @QUESTION_GUID");

                    queryList.Add(@"UPDATE PROCESS_TASK_TCONDITION SET 
                             DELETED_DATE = @DELETED_DATE, 
                             DELETED_BY = @DELETED_BY where FIELD = @QUESTION_GUID AND FIELD_TYPE = 'Task_Input' AND DELETED_DATE IS NULL");

                    queryList.Add(@"UPDATE PROCESS_TASK_RCONDITION SET 
                             DELETED_DATE = @DELETED_DATE, 
                             DELETED_BY = @DELETED_BY where FIELD = @QUESTION_GUID AND FIELD_TYPE = 'Task_Input' AND DELETED_DATE IS NULL");

                    queryList.Add(@"UPDATE question_choice set
                                    DELETED_DATE=@DELETED_DATE,
                                    DELETED_BY=@DELETED_BY
                                    where QUESTION_GUID = @QUESTION_GUID");

                    queryList.Add(@"UPDATE QUESTION_ATTRIBUTE set
                                    DELETED_DATE=@DELETED_DATE,
                                    DELETED_BY=@DELETED_BY
                                    where QUESTION_GUID = @QUESTION_GUID");


                    // The three parameters are added once and shared by all five statements, which
                    // run in list order on the same provider.
                    ds.Provider.AddParameter("@QUESTION_GUID", DbType.Guid, question.SID);
                    ds.Provider.AddParameter("@DELETED_DATE", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@DELETED_BY", DbType.Guid, this._token.UserID);
                    int result = 0;
                    string curQuery = string.Empty;
                    // The result is the total rows changed across all statements. A failure stops
                    // the loop and is logged, not thrown. Statements already run stay applied,
                    // since no transaction is opened here.
                    try {
                        foreach (string query in queryList) {
                            curQuery = query;
                            result += ds.Provider.ExecuteNonQuery(query);
                        }
                    }
                    catch (Exception ex) {
                        LogError(ex, curQuery);
                    }
                    if (result > 0) {
                        BaseService.LogHistory(this._token, question, ObjectHistoryAction.Delete);
                        SetModifiedDate("FORM", DateTime.UtcNow, "FORM_GUID", question.FormSID);
                    }
                    return result;

                }
                return -1;
            }

            /* Copy 
             * 
             * Makes a copy of the question, then makes copies of all its choices and links them to the copy.
             */
            public Question MakeCopy(Question q) {
                // The copy is labelled "Copy of " plus the original label. Its client ID is
                // cleared so the getter derives "Q" plus the new ID, and its ordinal is reset so
                // InsertCopy places it last on the form and on the layout.
                Question.QuestionService qSvc = new Question.QuestionService(this._token);
                QuestionChoice.QuestionChoiceService qcSvc = new QuestionChoice.QuestionChoiceService(this._token);
                Question copy = (Question)q.GetCopyForInsert(true);
                copy.Label = "Copy of " + q.Label;
                copy.ClientID = String.Empty;
                copy._ordinal = Int32.MinValue;
                qSvc.InsertCopy(copy).ToString();
                // Choices come from the original question, loaded now if not yet cached. Each
                // choice copy is pointed at the new question's SID before it is inserted.
                foreach (QuestionChoice item in q.GetChoices()) {
                    QuestionChoice cItem = (QuestionChoice)item.GetCopyForInsert(true);
                    cItem.QuestionSID = copy.SID;
                    qcSvc.Insert(cItem).ToString();
                }

                return copy;
            }

            private Question GetQuestionFromDataRow(DataRow r) {
                // Maps one QUESTION row. A NULL MAXLENGTH becomes 4000 and a NULL ORDINAL becomes
                // 0. REQUIRED "1" is cast to YesNo as 1 and anything else as 0, and a NULL
                // connection GUID stays null. Other NULL text columns become empty strings through
                // ToString. DbSourceQuery passes through its setter's keyword check.
                Question q = new Question() {
                    SID = ParseGuid(r["QUESTION_GUID"]),
                    ClientID = r["CLIENT_ID"].ToString(),
                    ID = Int32.Parse(r["QUESTION_ID"].ToString()),
                    FormSID = ParseGuid(r["FORM_GUID"]),
                    QuestionType = (QuestionType)Enum.Parse(typeof(QuestionType), r["Question_Type_id"].ToString()),
                    Label = r["LABEL"].ToString(),
                    Required = (YesNo)(r["REQUIRED"].ToString() == "1" ? 1 : 0),
                    Maxlength = r["MAXLENGTH"] == DBNull.Value ? 4000 : Int32.Parse(r["MAXLENGTH"].ToString()),
                    Help = r["HELP"].ToString(),
                    ValidatorRegex = r["VALIDATOR_REGEX"].ToString(),
                    ValidatorMessage = r["VALIDATOR_MESSAGE"].ToString(),
                    Ordinal = r["ORDINAL"] == DBNull.Value ? 0 : Int32.Parse(r["ORDINAL"].ToString()),
                    DatabaseConnectionSID = r["DATABASE_CONNECTION_GUID"] == DBNull.Value ? null : ParseGuid(r["DATABASE_CONNECTION_GUID"]),
                    DbSourceConnString = r["DB_SOURCE_CONN_STRING"].ToString(),
                    DbSourceLabelColumn = r["DB_SOURCE_LABEL_COL"].ToString(),
                    DbSourceValueColumn = r["DB_SOURCE_VALUE_COL"].ToString(),
                    DbAddlMappedFields = r["DB_ADDL_MAPPED_FIELDS"].ToString(),
                    DbHiddenSearchFields = r["DB_HIDDEN_SEARCH_FIELDS"].ToString(),
                    DbProvider = r["DB_PROVIDER"].ToString(),
                    DbSourceQuery = r["DB_SOURCE_QUERY"].ToString(),
                    Section = r["SECTION"].ToString(),
                    Page = Int32.Parse(r["PAGE"].ToString()),
                    _createdby = ParseGuid(r["CREATED_BY"]),
                    _deletedby = ParseGuid(r["DELETED_BY"]),
                    _modifiedby = ParseGuid(r["MODIFIED_BY"]),
                    _createddate = DateTime.Parse(r["CREATED_DATE"].ToString()),
                    _deleteddate = r["DELETED_DATE"] == DBNull.Value ? default(DateTime) : DateTime.Parse(r["DELETED_DATE"].ToString()),
                    _modifieddate = r["MODIFIED_DATE"] == DBNull.Value ? default(DateTime) : DateTime.Parse(r["MODIFIED_DATE"].ToString())

                };
                // The token lets the loaded question lazy-load its choices, attributes and
                // columns.
                q._token = this._token;
                q._historyName = q._label;
                return q;
            }
            #region Shadow functions

            /// <summary>
            /// The out value starts as a blank Question. When the select fails or finds nothing,
            /// the caller gets that blank object and the error is only logged.
            /// </summary>
            public void LoadQuestion(string sid, out Question q) {
                q = new Question();
                try {
                    q = this.Select(sid)[0];
                }
                catch (Exception ex) {
                    LogError(ex);
                }
            }
            #endregion

            private string GetConcatenateOperator(DatabaseConnection con) {
                // Returns || for Oracle targets and + otherwise. Besides the two tests
                // SearchBoxResults makes, an MSDAORA provider in the connection string also counts
                // as Oracle, as in an OleDb string with "Provider=MSDAORA.1;".
                if ((con.SID == "5aa8f7c2-c0fa-4913-8df7-3a5a4430e39a" && _token.GetDataInstance().Provider.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) != -1)
                    || (!String.IsNullOrEmpty(con.DBProvider) && con.DBProvider.ToLower().Contains("oracle"))
                    || (!String.IsNullOrEmpty(con.CustomConnString) && con.CustomConnString.IndexOf("Provider=MSDAORA", StringComparison.OrdinalIgnoreCase) != -1))
                    return "||";
                return "+";
            }

            private static string BindSearchPlaceholder(string query, string concatenateStr) {
                // A null query yields an empty string. The longest pattern is replaced first so
                // '%@search%' is not cut into a shorter match. With ||, '%@search' becomes '%' ||
                // @search.
                return (query ?? string.Empty)
                    .Replace("'%@search%'", "'%' " + concatenateStr + " @search " + concatenateStr + " '%'")
                    .Replace("'@search%'", "@search " + concatenateStr + " '%'")
                    .Replace("'%@search'", "'%' " + concatenateStr + " @search")
                    .Replace("'@search'", "@search");
            }

            // Each form placeholder, an xsl:value-of by now, becomes the parameter @formfieldN (the quotes or the '%' of a like
            // pattern around it dropped, as for @search); its select, read from the request, goes into fields.
            private static string BindFormPlaceholders(string query, string concatenateStr, List<string> fields) {
                // The first alternative takes a value-of alone inside quotes, with an optional %
                // on either side; the second takes a bare one. Each match adds its path,
                // un-escaped, to fields. With + and two fields already listed, '%<xsl:value-of
                // select="Instance/Form/Name" />%' becomes '%' + @formfield2 + '%'.
                return Regex.Replace(query, "'(?<l>%?)<xsl:value-of select=\"(?<x>[^\"]*)\" />(?<r>%?)'|<xsl:value-of select=\"(?<x>[^\"]*)\" />", m => {
                    fields.Add(m.Groups["x"].Value.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&"));
                    return (m.Groups["l"].Value == "%" ? "'%' " + concatenateStr + " " : "") + "@formfield" + (fields.Count - 1) + (m.Groups["r"].Value == "%" ? " " + concatenateStr + " '%'" : "");
                });
            }

            /// <summary>
            /// Runs the question's query with only the keyword bound. Form placeholders and other
            /// parameters are not handled, a null keyword is sent as empty, and errors are logged,
            /// returning an empty table.
            /// </summary>
            public System.Data.DataTable ExecuteSearch(Question q, string keyword) {
                DataTable dt = new DataTable();

                DatabaseConnectionService dbsvc = new DatabaseConnectionService(this._token);
                DatabaseConnection con = q.GetDatabaseConnection();
                string query = BindSearchPlaceholder(q.DbSourceQuery, GetConcatenateOperator(con));
                Obvetro.DataService.Provider p = dbsvc.GetDatabaseConnectionProvider(con);

                try {
                    p.AddParameter("@search", DbType.String, keyword ?? string.Empty);
                    dt = p.DataTable(query);
                }
                catch (Exception ex) {
                    LogError(ex);
                }
                return dt;
            }

            /// <summary>
            /// Uses the same placeholder steps as SearchBoxResults but without the MSDAORA/SQLOLEDB
            /// rewriting or the nulling of unknown parameters, and returns the DataTable itself.
            /// Execution errors are logged, and an empty table is returned.
            /// </summary>
            public System.Data.DataTable ExecuteSearch(Question q, string keyword, Instance instance) {
                instance._donotserialize_relatedreqprops = true;
                DatabaseConnection con = q.GetDatabaseConnection();
                string query = BindSearchPlaceholder(q.DbSourceQuery, GetConcatenateOperator(con));
                DataTable dt = new DataTable();

                string strGraft = @"<?xml version=""1.0"" encoding=""utf-8""?><xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""><xsl:output method=""text"" /><xsl:template match=""/"">";
                string endGraft = "</xsl:template></xsl:stylesheet>";

                Regex re = new Regex("{.*?}", RegexOptions.IgnoreCase);
                query = query.Replace("&", "&amp;");
                query = query.Replace(">", "&gt;");
                query = query.Replace("<", "&lt;");
                string formsearchquery = re.Replace(query, m => m.Value.Replace("{", "<xsl:value-of select=\"").Replace("}", "\" />").Replace(".", "/"));
                formsearchquery = formsearchquery.Replace("Request/", "Instance/").Replace("/ID", "/@ID");
                List<string> formFields = new List<string>();
                formsearchquery = BindFormPlaceholders(formsearchquery, GetConcatenateOperator(con), formFields);

                XmlDocument xslDoc = new XmlDocument();
                xslDoc.LoadXml(strGraft + formsearchquery + endGraft);
                MemoryStream ms_Query = new MemoryStream();
                XmlDocument xmlInstance = BaseService.SerializeToDoc(instance);
                XmlTextWriter writer = new XmlTextWriter(ms_Query, System.Text.Encoding.UTF8);
                System.Xml.Xsl.XslCompiledTransform xsl = new System.Xml.Xsl.XslCompiledTransform();
                xsl.Load(xslDoc);
                xsl.Transform(xmlInstance, writer);
                writer.Flush();
                ms_Query.Position = 0;
                query = new StreamReader(ms_Query).ReadToEnd();
                query = query.Replace("\r\n", " ");
                query = query.Replace("&gt;", ">");
                query = query.Replace("&lt;", "<");
                query = query.Replace("&amp;", "&");

                DatabaseConnectionService dbsvc = new DatabaseConnectionService(this._token);
                try {
                    // This path checks DBProvider for null before testing it for sqlserver. The
                    // OleDb branch does not fill in an empty DBProvider.
                    if (con.CustomConnString != string.Empty) {
                        Obvetro.DataService.Provider p = null;
                        if (!string.IsNullOrEmpty(con.DBProvider) && con.DBProvider.ToLower().Contains("sqlserver")) {
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider=\"sqlserver\";", "", RegexOptions.IgnoreCase);
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        }
                        else if (q.DbProvider.ToLower().Contains("oracle")) {
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider = \"oracle\";", "", RegexOptions.IgnoreCase);
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        }
                        else {
                            con.CustomConnString = Regex.Replace(con.CustomConnString, "provider = \"oledb\";", "", RegexOptions.IgnoreCase);
                            p = dbsvc.GetDatabaseConnectionProvider(con);
                        }
                        p.AddParameter("@search", DbType.String, keyword ?? string.Empty);
                        // Every collected field is bound in list order, whether or not its name
                        // still appears in the query.
                        for (int i = 0; i < formFields.Count; i++)
                            p.AddParameter("@formfield" + i, DbType.String, xmlInstance.CreateNavigator().Evaluate("string(" + formFields[i] + ")"));
                        dt = p.DataTable(query);
                    }
                    else {
                        Obvetro.DataService.Provider svc = dbsvc.GetDatabaseConnectionProvider(con);
                        svc.AddParameter("@search", DbType.String, keyword ?? string.Empty);
                        for (int i = 0; i < formFields.Count; i++)
                            svc.AddParameter("@formfield" + i, DbType.String, xmlInstance.CreateNavigator().Evaluate("string(" + formFields[i] + ")"));
                        dt = svc.DataTable(query);
                    }
                }
                catch (Exception ex) {
                    LogError(ex);
                }
                return dt;
            }

            public QuestionList QuestionDetailSearch(int page, int count, string sort, List<Filter> filterList) {
                QuestionList temp = new QuestionList();
                DataService ds = new DataService(this._token);
                ds.Provider.DisposeParameters = false;
                // Paging depends on the sort. An empty or all-uppercase sort lets the database
                // return one page: page 2 with count 25 skips 50 rows and takes 25. Any other sort
                // fetches from the start through the end of the requested page, 75 rows in that
                // example.
                if (string.IsNullOrEmpty(sort) || sort.Equals(sort.ToUpperInvariant())) {
                    ds.Provider.MaxResult = count;
                    ds.Provider.FirstResult = page * count;
                }
                else {
                    ds.Provider.MaxResult = page * count + count;
                    ds.Provider.FirstResult = 0;
                }
                string query = @"select QUESTION_GUID, QUESTION_ID, CLIENT_ID, FORM_GUID,  QUESTION_TYPE_ID, LABEL, REQUIRED, MAXLENGTH, HELP, VALIDATOR_REGEX, VALIDATOR_MESSAGE, ORDINAL, DATABASE_CONNECTION_GUID, DB_SOURCE_CONN_STRING, DB_SOURCE_LABEL_COL, DB_SOURCE_VALUE_COL, DB_ADDL_MAPPED_FIELDS, DB_HIDDEN_SEARCH_FIELDS, DB_PROVIDER, DB_SOURCE_QUERY, PAGE, SECTION, CREATED_DATE, CREATED_BY, MODIFIED_DATE, MODIFIED_BY, DELETED_DATE, DELETED_BY from QUESTION";
                // WHERE is added only when filters exist. FilterService.SetQuery receives the
                // query and the data service by reference, together with the mapped filters.
                if (filterList != null && filterList.Count > 0) {
                    query += " WHERE";
                }
                FilterService.SetQuery(ref query, ref ds, MapFilters(filterList));
                // The sort text goes into the SQL only when it is uppercase and made only of A to
                // Z, digits, underscore, dot, comma and space, such as "PAGE, ORDINAL DESC".
                // Anything else orders by Ordinal descending.
                if (string.IsNullOrEmpty(sort) || !sort.Equals(sort.ToUpperInvariant()) || !Regex.IsMatch(sort, @"^[A-Z0-9_., ]+$")) {
                    query += " ORDER BY Ordinal DESC";
                }
                else {
                    query = query + " ORDER BY " + sort;
                }
                try {
                    DataTable rows = ds.Provider.DataTable(query);
                    foreach (DataRow row in rows.Rows) {
                        Question q = GetQuestionFromDataRow(row);
                        temp.Add(q);
                    }
                }
                catch (Exception ex) {
                    // Errors are logged, and the questions read so far are returned.
                    LogError(ex, query);
                }
                return temp;
            }

            public int QuestionFilterCountList(List<Filter> filters) {
                DataService ds = new DataService(this._token);
                int result = 0;
                // Counts QUESTION rows using the same filter mapping as QuestionDetailSearch. An
                // error or an unparsable result is logged, and the count stays 0.
                string query = @"SELECT count(*)                            
                              from question ";
                if (filters != null && filters.Count > 0) {
                    query += " WHERE";
                }
                FilterService.SetQuery(ref query, ref ds, MapFilters(filters));
                try {
                    result = Int32.Parse(ds.Provider.GetSingleItem(query));
                }
                catch (Exception ex) {
                    LogError(ex);
                }
                return result;
            }

            private static List<Filter> MapFilters(List<Filter> filterList) {
                // Rewrites filters in place. A field known to the QuestionDetail mapping takes its
                // column name and value type, and bit fields are compared with bitand. Unmapped
                // filters pass through unchanged, and a null list comes back as null.
                filterList?.ForEach(f => {
                    FieldMapping mapping = FieldMapper.GetMatch("QuestionDetail", f.Field);
                    if (mapping != null) {
                        f.Field = mapping.ColumnName;
                        f.Data.Type = mapping.ValType;
                        if (f.Data.Type == "bit") {
                            f.Data.Comparison = "bitand";
                        }
                    }
                });
                return filterList;
            }
        }
    }
}
