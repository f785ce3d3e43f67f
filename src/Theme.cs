/*
 * Holds one launcher theme's ID, name, description, preload, script list and version, along with
 * its file path. It derives a file URI and the containing folder from that path. The constructors
 * chain from four arguments down to the parameterless one.
 */
using System.ComponentModel;

namespace AC.Launcher
{
    public class Theme
    {
        private string _path;
        /// <summary>
        /// DefaultValue only annotates the property for serializers and designers; the value starts
        /// false because that is bool's default.
        /// </summary>
        [DefaultValue(false)]
        public bool LoadDefaultLibs { get; set; }

        [DefaultValue(false)]
        public bool Debug { get; set; }

        public Theme() { }

        public Theme(string themename, string themepath)
            : this()
        {
            Name = themename;
            _path = themepath;
        }

        public Theme(string themename, string themepath, string themedescription) : this(themename, themepath)
        {
            Description = themedescription;
        }

        public Theme(string id, string themename, string themepath, string themedescription)
            : this(themename, themepath, themedescription)
        {
            ID = id;
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Preload { get; set; }

        public string URL
        {
            get
            {
                return new System.Uri(_path.Replace(@"\", "/")).AbsoluteUri;
            }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string Folder
        {
            // Cuts at the last backslash, so C:\themes\dark\index.html gives C:\themes\dark; a
            // path without a backslash makes LastIndexOf return -1 and Substring throw.
            get { return _path.Substring(0, _path.LastIndexOf(@"\", System.StringComparison.Ordinal)); }
        }

        public string[] Scripts { get; set; }
        public string Version { get; set; }
    }
}
