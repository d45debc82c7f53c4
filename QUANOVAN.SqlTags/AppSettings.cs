/*
 * Holds the application's settings, reads them from the _AF.xml file in the application base
 * directory, and writes some of them back. A factory method fixes the app type and process name,
 * and Load then fills the debug, log, editor, server/pipe, connection-string and "tagsToSql"
 * section values. The tmServer and targetDb blocks each pick one config child whose id attribute
 * equals the parent's configId. SaveSettings rereads the file, updates the connection string, the
 * server/pipe pair and the section's bulk count and truncation values, then saves it. Content it
 * does not touch is kept as read.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using QUANOVAN.Eula.Util.Xml;

namespace QUANOVAN.SqlTags
{
    public class AppSettings : IAppSettings
    {
        #region static and consts
        private const string MainSectionName = "tagsToSql";
        /// <summary>
        /// Passed to SqlCommand.CommandTimeout, where 0 means the command waits without a limit.
        /// </summary>
        public const int DefaultCommandTimeoutInSec = 0;
        public const int DefaultDirectoryScanPeriodInSeconds = 5;
        /// <summary>
        /// Not read from the file; LoadMainSection always assigns this and the sleep default below.
        /// </summary>
        private const int DefaultFileBorderLagInSec = 5;
        private const int DefaultMainCycleSleepInMs = 500;
        #endregion

        private readonly AppType mAppType;
        private string mProcessName;

        private bool mDebugMode = false;
        public int mLogVerbosity = 0;
        /// <summary>
        /// Both editors become "Notepad.exe" after Load when the file gives no usable value.
        /// </summary>
        private string mTextEditor = null;
        private string mXmlEditor = null;
        private string mTmcServerName;
        private string mTmcPipeName;
        private string mConnectionString;

        #region SqlTags section

        // attributes
        public int BulkRowCount { get; set; }

        // elements
        public int MainCycleSleepInMs { get; private set; }
        public int FileBorderLagInSec { get; private set; }
        public int CommandTimeoutInSec { get; private set; }
        public int DirectoryScanPeriodInSeconds { get; private set; }
        public string InFilesPath { get; private set; }
        public bool IsDummyFiles { get; private set; }
        /// <summary>
        /// Written back by SaveSettings. A depth of 0 or less makes LoaderDomain.TruncateOldData
        /// skip that table.
        /// </summary>
        public bool IsDbAutoTruncate { get; set; }
        public byte TruncateStartHour { get; set; }
        public int TruncateTsDepthInDays { get; set; }
        public int TruncateTiDepthInDays { get; set; }

        #endregion

        #region create

        public static AppSettings Create4UiApp()
        {
            // The UI app takes its process name from the entry assembly; the console and TmsTask
            // variants use the section name instead.
            var app = new AppSettings(AppType.UiApp) {ProcessName = Assembly.GetEntryAssembly().GetName().Name};
            return app;
        }

        public static AppSettings Create4ConsoleApp()
        {
            var app = new AppSettings(AppType.ConsoleApp) {ProcessName = MainSectionName};
            return app;
        }

        /// <summary>
        /// TmsTask settings get their server and pipe here, before Load runs. Load then leaves them
        /// alone.
        /// </summary>
        public static AppSettings Create4TmsTask(string pTmcPipeName)
        {
            var app = new AppSettings(AppType.TmsTask) {ProcessName = MainSectionName};
            app.Setup4TmsTask(pTmcPipeName);
            return app;
        }

        public AppSettings(AppType pAppType)
        {
            this.mAppType = pAppType;
        }

        public void Setup4TmsTask(string pTmcPipeName)
        {
            // "." names the local machine as the named-pipe server.
            this.mTmcServerName = ".";
            this.mTmcPipeName = pTmcPipeName;
        }

        #endregion

        #region public properties

        public bool DebugMode {
            get { return mDebugMode; }
        }
        public int LogVerbosity
        {
            get { return mLogVerbosity; }
        }
        public string TextEditor
        {
            get { return mTextEditor; }
        }
        public string XmlEditor
        {
            get { return mXmlEditor; }
        }

        public string ProcessName
        {
            get { return mProcessName; }
            set { mProcessName = value; }
        }
        public AppType AppType { get { return mAppType; } }

        public bool IsConsoleApp {
            // True for both console-style hosts, ConsoleApp and TmsTask.
            get { return AppType.Equals(AppType.ConsoleApp) ||
                         AppType.Equals(AppType.TmsTask); }
        }

        public string TmcServerName
        {
            get { return mTmcServerName; }
            set { mTmcServerName = value; }
        }

        public string TmcPipeName
        {
            get { return mTmcPipeName; }
            set { mTmcPipeName = value; }
        }

        public string ConnectionString
        {
            get { return mConnectionString; }
            set { mConnectionString = value; }
        }

        #endregion

        #region load

        public XmlDocument ReadDocFromLooseFile()
        {
            // Always resolved against the application base directory, not the current working
            // directory.
            string fullLocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_AF.xml");
            if (!File.Exists(fullLocalPath))
                throw new Exception("_AF.xml not found");

            // The stream is disposed once the document is parsed, so the file is not held open
            // between load and save.
            using (FileStream fStream = File.OpenRead(fullLocalPath))
            {
                XmlDocument result = new XmlDocument();
                result.Load(fStream);
                return result;
            }
        }
        public void WriteDocToLooseFile(XmlDocument doc)
        {
            string fullLocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_AF.xml");
            // Overwrites the whole file with the given document.
            doc.Save(fullLocalPath);
        }

        public virtual void Load()
        {
            var doc = ReadDocFromLooseFile();
            // Load(XmlDocument) is virtual, so a derived class can extend parsing without changing
            // how the file is located.
            Load(doc);
        }
        protected virtual void Load(XmlDocument pDoc)
        {
            // A missing /root element is the only condition here that aborts the whole load.
            // Missing optional elements leave the current field values as they are.
            var root = pDoc.SelectSingleNode("/root");
            if (null == root)
                throw new Exception("_AF.xml is wrong");

            // Debug Mode
            var node = pDoc.SelectSingleNode("/root/debugMode");
            if (null != node)
                mDebugMode = node.ReadElement<bool>();

            // Log Verbosity
            node = pDoc.SelectSingleNode("/root/logVerbosity");
            if (null != node)
                mLogVerbosity = node.ReadElement<int>();

            // Text Editor
            {
                // A blank or whitespace-only value falls back to Notepad.exe. Every "{codebase}"
                // occurrence is removed and the rest is combined with the base directory, so
                // "{codebase}tools\ed.exe" becomes "<base>tools\ed.exe".
                string textEditor = null;
                node = root.SelectSingleNode("textEditor");
                if (null != node)
                {
                    textEditor = node.ReadElement();
                    if (null != textEditor)
                    {
                        if (textEditor.Trim() == "")
                            textEditor = null;
                        else
                        {
                            if (textEditor.IndexOf("{codebase}") != -1)
                            {
                                textEditor = textEditor.Replace("{codebase}", null);
                                textEditor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, textEditor);
                            }
                        }
                    }
                }
                mTextEditor = textEditor ?? "Notepad.exe";
            }

            // Xml Editor
            {
                // Same rules as the text editor: blank falls back to Notepad.exe, and "{codebase}"
                // makes the path relative to the base directory.
                string xmlEditor = null;
                node = root.SelectSingleNode("xmlEditor");
                if (null != node)
                {
                    xmlEditor = node.ReadElement();
                    if (null != xmlEditor)
                    {
                        if (xmlEditor.Trim() == "")
                            xmlEditor = null;
                        else
                        {
                            if (xmlEditor.IndexOf("{codebase}") != -1)
                            {
                                xmlEditor = xmlEditor.Replace("{codebase}", null);
                                xmlEditor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xmlEditor);
                            }
                        }
                    }
                }

                mXmlEditor = xmlEditor ?? "Notepad.exe";
            }

            // Skipped for TmsTask because Setup4TmsTask already supplied the server and pipe.
            if (mAppType != AppType.TmsTask)
            {
                // Tms Server
                node = pDoc.SelectSingleNode("/root/tmServer");
                if (null != node)
                {
                    var configId = node.ReadAttribute<int>("configId");
                    var nodes = node.SelectNodes("config");
                    XmlNode desiredNode = null;
                    foreach (XmlNode subNode in nodes)
                    {
                        var id = subNode.ReadAttribute<int>("id");
                        if (id == configId)
                        {
                            desiredNode = subNode;
                            break;
                        }
                    }
                    // If no config id matches configId, server and pipe keep their previous values
                    // without an error, unlike targetDb below.
                    if (null != desiredNode)
                    {
                        mTmcServerName = desiredNode.ReadAttribute("server");
                        mTmcPipeName = desiredNode.ReadAttribute("pipe");
                    }
                }
            }

            //ConnectionString
            node = pDoc.SelectSingleNode("/root/targetDb");
            if (null != node)
            {
                var configId = node.ReadAttribute<int>("configId");
                var nodes = node.SelectNodes("config");

                XmlNode desiredNode = null;
                foreach (XmlNode subNode in nodes)
                {
                    var id = subNode.ReadAttribute<int>("id");
                    if (id == configId)
                    {
                        desiredNode = subNode;
                        break;
                    }
                }
                // For the database, a configId with no matching config is treated as a broken
                // file.
                if (null == desiredNode)
                    throw new Exception("_AF.xml is wrong");

                node = desiredNode.SelectSingleNode("connection");
                mConnectionString = node.ReadElement();
            }

            //Main Section
            var sectionNode = root.SelectSingleNode("sections/" + MainSectionName);
            // The "tagsToSql" section is optional; without it, the section properties keep their
            // type defaults.
            if (null != sectionNode)
            {
                LoadMainSection(sectionNode);
            }

        }

        protected virtual void LoadMainSection(XmlNode pSectionNode)
        {
            this.IsDummyFiles = pSectionNode.ReadAttribute("isDummyFiles", false);

            int i32;
            // Depends on mDebugMode, so Load must read debugMode before this runs. Without the
            // attribute, the count is 1000 in debug mode and 10000 otherwise.
            this.BulkRowCount = pSectionNode.TryReadAttribute<int>("bulkRowCount", out i32)
                ? i32
                : (mDebugMode ? 1000 : 10 * 1000);
            this.CommandTimeoutInSec = pSectionNode.TryReadAttribute<int>("commandTimeoutInSec", out i32)
                ? i32
                : DefaultCommandTimeoutInSec;
            this.DirectoryScanPeriodInSeconds = pSectionNode.TryReadAttribute<int>("directoryScanPeriodInSeconds", out i32)
                ? i32
                : DefaultDirectoryScanPeriodInSeconds;

            // Fixed values; the section has no attributes for them.
            this.MainCycleSleepInMs = DefaultMainCycleSleepInMs;
            this.FileBorderLagInSec = DefaultFileBorderLagInSec;

            string s = null;
            var innerNode = pSectionNode.SelectSingleNode("inFilesPath");
            if (null != innerNode)
            {
                s = GetCustomPath(innerNode.ReadElement());
            }
            // GetCustomPath returns null for an absent, blank or malformed value, and the
            // "InFiles" folder under the base directory is used instead.
            this.InFilesPath = s ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InFiles");

            // database auto cleanup
            innerNode = pSectionNode.SelectSingleNode("dbAutoTruncate");
            if (null != innerNode)
            {
                // The hour and depths are read whether or not truncation is enabled, so a save
                // writes them back as they were.
                this.IsDbAutoTruncate = innerNode.ReadAttribute("enabled", false);
                var i = innerNode.ReadAttribute("startHour", 0);
                // An hour outside 0..23 falls back to 0; for example, 25 gives 0.
                this.TruncateStartHour = (i < 0 || i > 23) ? (byte) 0 : (byte)i;
                var nodeList = innerNode.SelectNodes("table");
                if (null != nodeList)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        // Aliases are matched case-insensitively. Other aliases and a missing
                        // alias are ignored, and for a repeated alias the last table element wins.
                        string alias = node.ReadAttribute("alias", "").ToLower();
                        if (alias == "ts")
                        {
                            TruncateTsDepthInDays = node.ReadAttribute("depthInDays", 0);
                        }
                        else if (alias == "ti")
                        {
                            TruncateTiDepthInDays = node.ReadAttribute("depthInDays", 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a configured path. A drive-letter path such as "D:\data" is returned as is. A
        /// "{prefix}" form uses only the first three prefix characters, case-insensitively: CUR
        /// resolves against the current directory, BIN against the base directory, and any other
        /// prefix, such as ABS, returns the remainder untouched. A plain relative path resolves
        /// against the current directory.
        /// </summary>
        private static string GetCustomPath(string path)
        {
            if (null == path)
                return null;

            path = path.Trim();
            if (path == "")
                return null;

            // The length check guards path[1]. A one-character path goes on to the brace test, and
            // then to Path.GetFullPath.
            if (path.Length > 1 && path[1] == ':')
            {
                return path;
            }
            else if (path[0] == '{')
            {
                // {ABS}D:..\..
                // {BIN}\1001\SourceControl
                int idx = path.IndexOf('}');
                // Returns null, so the caller falls back to its default, when there is no closing
                // brace or nothing follows it.
                if (idx == -1)
                    return null;
                string prefix = path.Substring(1, idx - 1);
                path = path.Substring(idx + 1).Trim();
                if (path == "")
                    return null;

                switch ((prefix.Length > 3 ? prefix.Substring(0, 3) : prefix).ToUpper())
                {
                    case "CUR":
                        return Path.GetFullPath(path);
                    case "BIN":
                        return GetFullPath(AppDomain.CurrentDomain.BaseDirectory, path);
                    default:
                        break;
                }
                return path;
            }
            else
            {
                return Path.GetFullPath(path);
            }
        }

        /// <summary>
        /// Walks leading "\" and ".." steps against the directory of basePath, then appends the
        /// rest. With base "C:\app\bin\" and "..\data", dir starts at "C:\app\bin", ".." moves it
        /// to "C:\app", the "\" is stripped, and the result is "C:\app\data".
        /// </summary>
        private static string GetFullPath(string basePath, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return basePath;

            // For a base ending in a separator, GetDirectoryName yields that folder itself without
            // the trailing separator.
            string dir = Path.GetDirectoryName(basePath);
            if (null == dir)
                return basePath;

            while (relativePath != "")
            {
                if (relativePath[0] == '\\')
                {
                    relativePath = relativePath.Substring(1).Trim();
                }
                else if (relativePath.StartsWith(".."))
                {
                    DirectoryInfo di = Directory.GetParent(dir);
                    dir = di.FullName;
                    relativePath = relativePath.Substring(2).Trim();
                }
                else
                {
                    // Stops at the first character that is neither "\" nor the start of "..". The
                    // remainder is appended as given.
                    break;
                }
            }

            return Path.Combine(dir, relativePath);
        }

        #endregion

        #region save

        public void SaveSettings()
        {
            // Rereads the file from disk rather than reusing the loaded document, so elements this
            // class does not manage are kept.
            var doc = ReadDocFromLooseFile();
            SaveSettingsCore(doc);
            WriteDocToLooseFile(doc);
        }

        /// <summary>
        /// The document is written only after all three updates succeed. Any of their exceptions
        /// leaves the file unchanged.
        /// </summary>
        protected virtual void SaveSettingsCore(XmlDocument doc)
        {
            UpdateDocWithSqlConnectionString(doc);
            UpdateDocWithTmConnectionString(doc);
            UpdateDocWithSpecific(doc);
        }

        /// <summary>
        /// Переводим в формат XPATH: /root/tmServer/config[@id={Конкретный_идентификатор}]/@pipe = {зачение}
        /// </summary>
        /// <param name="doc"></param>
        private void UpdateDocWithTmConnectionString(XmlDocument doc)
        {
            // Unlike Load, saving requires tmServer and a config matching configId, and throws
            // otherwise.
            var xmlElement = doc.SelectSingleNode("/root/tmServer");
            if (null == xmlElement)
                throw new Exception("_AF.xml ERROR");

            var configId = xmlElement.ReadAttribute<int>("configId");
            var nodes = xmlElement.SelectNodes("config");
            if (null == nodes)
                throw new Exception("_AF.xml ERROR");

            XmlNode node = null;
            foreach (XmlNode subNode in nodes)
            {
                var id = subNode.ReadAttribute<int>("id");
                if (id == configId)
                {
                    node = subNode;
                    break;
                }
            }
            if (null == node)
                throw new Exception("_AF.xml ERROR");

            // For TmsTask settings this writes back the "." server and the pipe name given to
            // Setup4TmsTask.
            XmlFns.WriteAttribute(doc, node, "server", this.mTmcServerName);
            XmlFns.WriteAttribute(doc, node, "pipe", this.mTmcPipeName);
        }

        /// <summary>
        /// Переводим в формат XPATH: /root/targetDb/config[@id={Конкретный_идентификатор}]/connection = {зачение}
        /// </summary>
        /// <param name="doc"></param>
        private void UpdateDocWithSqlConnectionString(XmlDocument doc)
        {
            // Also strict: a missing targetDb or an unmatched configId throws.
            var xmlElement = doc.SelectSingleNode("/root/targetDb");
            if (null == xmlElement)
                throw new Exception("_AF.xml ERROR");

            var configId = xmlElement.ReadAttribute<int>("configId");
            var nodes = xmlElement.SelectNodes("config");
            if (null == nodes)
                throw new Exception("_AF.xml ERROR");

            XmlNode node = null;
            foreach (XmlNode subNode in nodes)
            {
                var id = subNode.ReadAttribute<int>("id");
                if (id == configId)
                {
                    node = subNode;
                    break;
                }
            }
            if (null == node)
                throw new Exception("_AF.xml ERROR");

            var xmlNode = node.SelectSingleNode("connection");
            // A missing connection element is added only for a non-empty string. An existing one
            // is overwritten even with null or empty text.
            if (null == xmlNode)
            {
                if (!String.IsNullOrEmpty(this.ConnectionString))
                    XmlFns.AddElement(doc, node, "connection", this.ConnectionString);
            }
            else
            {
                xmlNode.InnerText = this.ConnectionString;
            }

        }

        private void UpdateDocWithSpecific(XmlDocument doc)
        {
            var sectionNode = doc.SelectSingleNode("/root/sections/"+MainSectionName);
            // Without the section, nothing of it is saved, not even bulkRowCount.
            if (null == sectionNode)
                return;

            XmlFns.WriteAttribute(doc, sectionNode, "bulkRowCount", this.BulkRowCount);
            var node = sectionNode.SelectSingleNode("dbAutoTruncate");
            // Truncation values are saved only into an existing dbAutoTruncate element; it is
            // never created.
            if (null == node)
                return;
            // RemoveAll drops all attributes and children of dbAutoTruncate. It is then rebuilt
            // with enabled as 1 or 0, startHour, and one table element each for "ti" and "ts", in
            // that order. Any other content there is lost.
            node.RemoveAll();
            XmlFns.WriteAttribute(doc, node, "enabled", IsDbAutoTruncate ? 1 : 0);
            XmlFns.WriteAttribute(doc, node, "startHour", TruncateStartHour);
            var el = doc.CreateElement("table");
            node.AppendChild(el);
            XmlFns.WriteAttribute(doc, el, "alias", "ti");
            XmlFns.WriteAttribute(doc, el, "depthInDays", TruncateTiDepthInDays);
            el = doc.CreateElement("table");
            node.AppendChild(el);
            XmlFns.WriteAttribute(doc, el, "alias", "ts");
            XmlFns.WriteAttribute(doc, el, "depthInDays", TruncateTsDepthInDays);
        }

        #endregion

    }
}
