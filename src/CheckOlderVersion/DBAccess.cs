/*
 * Opens a database connection from configserver.xml, read from the common application data folder
 * or, when that file is absent, from the system directory. The constructor first treats the file's
 * whole text content as an OLE DB connection string. If that connection opens, the Access type is
 * kept and nothing else runs. Otherwise LoadConnString parses the CurrentServer, AccessSettings
 * and SQLServerSettings elements into _type and both connection strings, and Open builds and opens
 * the matching connection. Any failure on that path leaves Connection null, which callers check
 * before use.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace CheckOlderVersion
{
    public class DBAccess
    {
        /// <summary>
        /// Returns the first child of parent whose name equals name. When none matches, including
        /// when parent has no children, it creates an empty element with that name, appends it to
        /// parent and returns it, so callers never get null. Example: with children A and B and
        /// name C, the loop ends at i == 2 == count, so C is created. Appending changes only the
        /// in-memory document; nothing here saves it.
        /// </summary>
        public static XmlNode GetChildNode(XmlDocument doc, XmlNode parent, string name)
        { 
            int count = parent.ChildNodes.Count;
            XmlNode node = null;
            int i;

            for (i = 0; i < count; i++)
            {
                node = parent.ChildNodes[i];
                if (node.Name == name)
                    break;
            }
            if (i == count)
            {
                node = doc.CreateElement(name);
                parent.AppendChild(node);
            }
            return node; 
        }

        private string GetConfigFilePath()
        {
			// The system directory copy is used only when the common application data file is
			// missing, and that fallback path is returned without checking that it exists.
			string configFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lookout\OfficeCalendar Server\configserver.xml");
            if (!System.IO.File.Exists(configFilePath))
            {
                //    File in CommonApplicationdata is missing!
                configFilePath = System.IO.Path.Combine(Environment.SystemDirectory, @"configserver.xml");
            }
            return configFilePath;
        }

        protected IDbConnection _conn;
        protected ConnectionType _type;
        protected String _strAccessConn = "";
        protected String _strSQLConn = "";

        public DBAccess()
        {
            try
            {
                string configFileStr = GetConfigFilePath();
                try
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ProhibitDtd = false;
                    settings.XmlResolver = null;
                    XPathDocument docConfig;
                    using (XmlReader reader = XmlReader.Create(configFileStr, settings))
                    {
                        docConfig = new XPathDocument(reader);
                    }
                    XPathNavigator xpathnav = docConfig.CreateNavigator();
                    xpathnav.MoveToRoot();

                    // After MoveToRoot, the navigator's Value is the concatenated text of every
                    // text node in the document. If that text does not open as an OLE DB
                    // connection, control moves to LoadConnString.
                    _strAccessConn = xpathnav.Value.Trim();
                }
                catch { }
                // A read failure is ignored and leaves _strAccessConn empty, so the open below
                // throws and the structured fallback runs.
                try
                {
                    _conn = new OleDbConnection(_strAccessConn);
                    _conn.Open();
                    // _type is set here only on success; on the fallback path LoadConnString sets
                    // it, or it keeps the default ctAccess.
                    _type = ConnectionType.ctAccess;
                    return;
                }
                catch
                {
                    LoadConnString();
                }
                // Reached only when the first try failed; a throw here sends control to the outer
                // catch, which nulls the connection.
                Open();
            } catch
            {
                _conn = null;
            }
        }

        public String ConString
        {
            get
            {
                if (_type == ConnectionType.ctAccess)
                    return _strAccessConn;
                else
                    return _strSQLConn;
            }
        }

        public ConnectionType Type
        {
            get { return _type; }
        }

        public IDbConnection Connection
        {
            get { return _conn; }
        }

        public void Open()
        {
            // Replaces _conn with a new connection chosen by _type, so the matching string must
            // already be loaded. An open failure propagates, and the constructor turns it into a
            // null Connection.
            switch (_type)
            {
                case ConnectionType.ctAccess:
                    _conn = new OleDbConnection(_strAccessConn);
                    break;
                case ConnectionType.ctSQLServer:
                    _conn = new SqlConnection(_strSQLConn);
                    break;
            }
            _conn.Open();
        }

        public void Close()
        {
            if (_conn != null)
                _conn.Dispose();
        }

        private void CreateAccessConnString(XmlDocument doc, XmlNode root)
        {
            XmlNode accessNode = GetChildNode(doc, root, "AccessSettings");
            XmlNode node = GetChildNode(doc, accessNode, "DatabasePath");
            // The DatabasePath text becomes the Jet 4.0 data source; a missing element yields an
            // empty Data Source.
            _strAccessConn = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + node.InnerText;
        }

        private void CreateSQLConnString(XmlDocument doc, XmlNode root)
        {
            string server = "";
            string database = "";
            string authentication = "";
            string login = "";
            string password = "";

            XmlNode sqlServerNode = GetChildNode(doc, root, "SQLServerSettings");
            XmlNode node = GetChildNode(doc, sqlServerNode, "ServerName");
            server = node.InnerText;
            node = GetChildNode(doc, sqlServerNode, "Database");
            database = node.InnerText;
            node = GetChildNode(doc, sqlServerNode, "Authentication");
            authentication = node.InnerText;
            // Only SQLServer and Windows build a string; any other Authentication text leaves
            // _strSQLConn as the empty string set by LoadConnString. The server name fills both
            // workstation id and data source.
            if (authentication == "SQLServer")
            {
                node = GetChildNode(doc, sqlServerNode, "Login");
                login = node.InnerText;
                node = GetChildNode(doc, sqlServerNode, "Password");
                password = node.InnerText;

                _strSQLConn = String.Format("workstation id={3};password={0};packet size=4096;user id={1};data source={3};persist security info=False;initial catalog={2}", password, login, database, server);
            }
            else
            {
                if (authentication == "Windows")
                {
                    _strSQLConn = String.Format("workstation id={1};packet size=4096;integrated security=SSPI;data source={1};persist security info=False;initial catalog={0}", database, server);
                }
            }
        }
        public void LoadConnString()
        {
            // Both strings are cleared first, so a swallowed exception leaves them empty rather
            // than holding values from an earlier load.
            _strAccessConn = "";
            _strSQLConn = "";
            try
            {
                string configFileStr = GetConfigFilePath();
                XmlDocument docConfig = new XmlDocument();
                docConfig.XmlResolver = null;
                docConfig.Load(configFileStr);

                XmlNode root = docConfig.DocumentElement;

                XmlNode node = GetChildNode(docConfig, root, "CurrentServer");
                // A missing CurrentServer element, or any text other than SQLServer or Access,
                // leaves _type unchanged, which is ctAccess unless it was set earlier.
                if (node.InnerText == "SQLServer")
                    _type = ConnectionType.ctSQLServer;
                else
                    if (node.InnerText == "Access")
                        _type = ConnectionType.ctAccess;
                // Both strings are built regardless of _type, so ConString can return either one.
                CreateAccessConnString(docConfig, root);
                CreateSQLConnString(docConfig, root);
            }
            catch
            {
            }
        }
    }
    public enum ConnectionType
    {
        ctAccess,
        ctSQLServer
    }
}
