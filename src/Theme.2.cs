namespace AC.Launcher
{
    /// <summary>
    /// Path is the full path of the theme file. URL and Folder are derived from it and need it to
    /// be set.
    /// </summary>
    public class Theme
    {
        private string _path;
        string m_ID;
        string m_name;
        string m_description;
        string m_preload;
        /// <summary>
        /// This constructor leaves Path null, so URL and Folder throw until Path is assigned.
        /// </summary>
        public Theme() { }

        public Theme(string themename, string themepath)
        {
            this.Name = themename;
            this._path = themepath;
        }

        public Theme(string themename, string themepath, string themedescription)
        {
            this.Name = themename;
            this._path = themepath;
            this.Description = themedescription;
        }

        public Theme(string id, string themename, string themepath, string themedescription)
        {
            this.ID = id;
            this.Name = themename;
            this._path = themepath;
            this.Description = themedescription;
        }

        public string ID
        {
            get
            {
                return m_ID;
            }
            set
            {
                m_ID = value;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public string Description
        {
            get
            {
                return m_description;
            }
            set
            {
                m_description = value;
            }
        }

        public string Preload
        {
            get
            {
                return m_preload;
            }
            set
            {
                m_preload = value;
            }
        }

        public string URL
        {
            get
            {
                // Makes things work properly when the path contains spaces
                return "file:///" + _path.Replace("\\", "/").Replace(" ", "%20");
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }

            set
            {
                _path = value;
            }
        }

        public string Folder
        {
            get
            {
                // Takes everything before the last backslash, without a trailing one:
                // C:\t\dark\index.html gives C:\t\dark. A path with no backslash makes Substring
                // throw.
                return _path.Substring(0, _path.LastIndexOf("\\", System.StringComparison.Ordinal));
            }
        }
    }
}
