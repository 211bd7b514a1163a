/*
 * Defines XML-serializable project entries for images and assembly references, with every field
 * written as an XML attribute.
 */
using System;
using System.Xml.Serialization;

namespace PrilaNex.net
{
    [XmlType(AnonymousType = true)]
    [Serializable]
    public class Image
    {
        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string Path;

        [XmlAttribute]
        public bool Pack;
    }

    [XmlType(AnonymousType = true)]
    [Serializable]
    public class Reference
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances.
        /// </summary>
        public Reference()
        {
        }

        /// <summary>
        /// Assigns through Path, so _path is set and AssemblyPath stays null.
        /// </summary>
        public Reference(string path)
        {
            Path = path;
        }

        private string _path;

        [XmlAttribute]
        public string AssemblyPath;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public bool Pack;

        /// <summary>
        /// Falls back to AssemblyPath while _path is null. For example, with AssemblyPath "a.dll"
        /// and Path never set, Path returns "a.dll". An empty string is not null, so setting Path
        /// to "" hides AssemblyPath, and setting it to null restores the fallback.
        /// </summary>
        [XmlAttribute]
        public string Path
        {
            get
            {
                if (_path == null)
                    return AssemblyPath;
                return _path;
            }
            set => _path = value;
        }
    }
}
