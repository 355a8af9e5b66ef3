/*
 * Holds one database connection definition in memory and carries the token of the user it was
 * loaded for, so that it can report that user's permissions on database connections.
 * DatabaseConnectionService fills these objects from DATABASE_CONNECTION rows and writes them
 * back. Its GetConnectionString turns either CustomConnString or the server, database and login
 * fields into a connection string. Each property is a plain string held in a backing field,
 * including the flag that picks between the two forms.
 */
namespace Obvetro.Workflow.AppService
{
    public class DatabaseConnection : BaseObject
    {
        private string _name;
        private string _description;
        private string _server;
        private string _databasename;
        private string _dbprovider;
        private string _dbusername;
        /// <summary>
        /// Holds the password as plain text. DatabaseConnectionService encrypts it before Insert or
        /// Update and decrypts it when it builds an object from a DataRow.
        /// </summary>
        private string _dbpassword;
        /// <summary>
        /// This is a string, not a bool. GetConnectionString treats only the exact values "Yes" or
        /// "1" as on, and CreateDatabaseConnection sets "Yes".
        /// </summary>
        private string _usecustomconnstring;
        private string _customconnstring;

        /// <summary>
        /// The token user's permissions on database connections, from their roles: the web service checks
        /// them before it shows, saves or deletes a connection.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.DatabaseConnection, SID);

        /// <summary>
        /// This constructor leaves _token null, so ObjectPermissions returns 0 until a token is
        /// assigned. DatabaseConnectionService uses it when mapping rows and then copies its own
        /// token in.
        /// </summary>
        public DatabaseConnection()
        {
            _seqcolumn = "DATABASE_CONNECTION_ID";
        }

        public DatabaseConnection(Token t)
        {
            _token = t;
            tv = true;
            _seqcolumn = "DATABASE_CONNECTION_ID";
        }

        /// <summary>
        /// XmlSerializer writes each of these properties as an attribute of the object's element
        /// rather than as a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string DatabaseName
        {
            get { return _databasename; }
            set { _databasename = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string DBProvider
        {
            get { return _dbprovider; }
            set { _dbprovider = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string DBUserName
        {
            get { return _dbusername; }
            set { _dbusername = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string DBPassword
        {
            get { return _dbpassword; }
            set { _dbpassword = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string UseCustomConnString
        {
            get { return _usecustomconnstring; }
            set { _usecustomconnstring = value; }
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string CustomConnString
        {
            get { return _customconnstring; }
            set { _customconnstring = value; }
        }
    }

}
