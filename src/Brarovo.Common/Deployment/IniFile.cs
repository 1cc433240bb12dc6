/*
 * Loads an INI file on Windows into an in-memory tree of sections, each holding its key/value
 * pairs. Open checks that the file exists, and the constructor then reads everything at once. It
 * asks the kernel32 profile API for the list of section names, then for the keys of each section,
 * then for each value. Create returns an empty tree and never reads the disk. The nested
 * collections are plain dictionary wrappers, keyed by section name and by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Brarovo.Common.Deployment
{
    /// <summary>
    /// Represents an INI file.
    /// </summary>
    internal class IniFile
    {
        /// <summary>
        /// Gets the file name of this <see cref="IniFile"/>.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The profile API returns a list of names as one buffer with a NUL after each name, so
        /// listings are split on this character.
        /// </summary>
        private const char SectionSplitter = '\0';

        /// <summary>
        /// Gets the sections collection from this <see cref="IniFile"/>.
        /// </summary>
        public SectionsCollection Sections
        {
            get { return sectionsCollection; }
        }

        private readonly SectionsCollection sectionsCollection = new SectionsCollection();

        /// <summary>
        /// Initializes a new instance of <see cref="IniFile"/>.
        /// </summary>
        private IniFile(string fileName, bool newFile)
        {
            // FileName must be set before reading, because every profile API call and every
            // buffer-size lookup passes it as the file path.
            FileName = fileName;
            if(!newFile)
            {
                ReadAllIniFileData();
            }
        }

        /// <summary>
        /// Reads an existing INI file.
        /// </summary>
        /// <param name="fileName">The ini file name to be read.</param>
        /// <returns>Returns the opened <see cref="IniFile"/>.</returns>
        public static IniFile Open(string fileName)
        {
            // A missing file is rejected here rather than left to the API, which would give back
            // empty listings for a path that does not exist.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("File does not exist.", fileName);
            }
            
            return new IniFile(fileName, false);
        }

        /// <summary>
        /// Creates a new INI file.
        /// </summary>
        /// <param name="fileName">The ini file name to be created.</param>
        public static IniFile Create(string fileName)
        {
            // Nothing is read or written, so the file does not need to exist, and Sections starts
            // empty.
            return new IniFile(fileName, true);
        }

        /// <summary>
        /// Saves all changes to file.
        /// </summary>
        public void Save()
        {

        }

        /// <summary>
        /// The API writes into a caller-owned unmanaged buffer, which is passed as IntPtr so the
        /// code controls how many characters are read back.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern int GetPrivateProfileString(string section, string key, string def, IntPtr retVal, int size, string filePath);

        /// <summary>
        /// This makes one API call for the section list, then one per section for its keys, then
        /// one per key for its value. Sections.Add and Section.Add both throw ArgumentException if
        /// a name is already present.
        /// </summary>
        private void ReadAllIniFileData()
        {
            foreach(string sectionName in ReadAllSections())
            {
                Section section = Sections.Add(sectionName);
                foreach(string key in ReadAllKeysBySection(section.Name))
                {
                    string value = GetValueBySectionAndKey(section.Name, key);
                    section.Add(key, value);
                }
            }
        }

        private string GetValueBySectionAndKey(string section, string key)
        {
            // The buffer is sized to the file's length in bytes. Each read allocates a fresh
            // buffer and frees it in finally.
            int length = (int)GetFileSize(FileName);
            IntPtr value = IntPtr.Zero;
            string result = string.Empty;
            try
            {
                value = Marshal.AllocCoTaskMem(length);
                // The default is null, so a missing key gives 0 and result stays the empty string.
                // The string is read with the full returned length.
                int returned = GetPrivateProfileString(section, key, null, value, length, FileName);
                if (returned > 0 && returned != returned - 2)
                    result = Marshal.PtrToStringAnsi(value, returned);
            }
            finally
            {
                if (value != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(value);
            }
            return result;
        }

        /// <summary>
        /// Passing null for both section and key makes the API list every section name in the file.
        /// </summary>
        private IEnumerable<string> ReadAllSections()
        {
            int length = (int) GetFileSize(FileName);
            string result = string.Empty;
            IntPtr value = Marshal.AllocCoTaskMem(length);
            try
            {
                int returned = GetPrivateProfileString(null, null, null, value, length, FileName);
                // For example, if the buffer holds a, NUL, bb, NUL and returned is 5, the string
                // read is 4 characters long, and splitting it gives a and bb.
                if (returned > 0 && returned != returned - 2)
                    result = Marshal.PtrToStringAnsi(value, returned - 1);
            }
            finally
            {
                if (value != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(value);
            }
            // Empty names are dropped, so a file without sections gives none.
            return result.Split(new[] { SectionSplitter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A null key with a named section makes the API list that section's key names, in the same
        /// NUL-separated form as the section list.
        /// </summary>
        private IEnumerable<string> ReadAllKeysBySection(string section)
        {
            int length = (int)GetFileSize(FileName);
            string result = string.Empty;
            IntPtr value = Marshal.AllocCoTaskMem(length);
            try
            {
                int returned = GetPrivateProfileString(section, null, null, value, length, FileName);
                if(returned > 0 && returned != returned - 2)
                    result = Marshal.PtrToStringAnsi(value, returned - 1);
            }
            finally
            {
                if (value != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(value);
            }
            return result.Split(new[] { SectionSplitter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// FileInfo.Length is a long. Callers cast it to int for the buffer allocation and the size
        /// argument.
        /// </summary>
        private static long GetFileSize(string fileName)
        {
            return new FileInfo(fileName).Length;
        }

        /// <summary>
        /// Each key maps to one string value. Keys are compared with the default string comparer,
        /// so they are case-sensitive.
        /// </summary>
        public class Section : IDictionary<string, string>
        {
            public string Name { get; private set; }
            
            private readonly Dictionary<string, string> keysValues = new Dictionary<string, string>(); 

            public Section(string name)
            {
                Name = name;
            }

            private Dictionary<string, string> KeysValues
            {
                get { return keysValues; }
            }
            public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            {
                return KeysValues.GetEnumerator();
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
            /// <summary>
            /// Adding a pair goes through Dictionary's ICollection implementation, so a duplicate
            /// key throws just as Add(key, value) does.
            /// </summary>
            void ICollection<KeyValuePair<string,string>>.Add(KeyValuePair<string, string> item)
            {
                ((ICollection<KeyValuePair<string, string>>)KeysValues).Add(item);
            }
            public void Clear()
            {
                KeysValues.Clear();
            }
            bool ICollection<KeyValuePair<string,string>>.Contains(KeyValuePair<string, string> item)
            {
                return ((ICollection<KeyValuePair<string, string>>)KeysValues).Contains(item);
            }
            void ICollection<KeyValuePair<string,string>>.CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
            {
                ((ICollection<KeyValuePair<string, string>>)KeysValues).CopyTo(array, arrayIndex);
            }
            bool ICollection<KeyValuePair<string,string>>.Remove(KeyValuePair<string, string> item)
            {
                return ((ICollection<KeyValuePair<string, string>>)KeysValues).Remove(item);
            }
            public int Count
            {
                get { return KeysValues.Count; }
            }
            public bool IsReadOnly
            {
                get { return false; }
            }
            public bool ContainsKey(string key)
            {
                return KeysValues.ContainsKey(key);
            }
            public void Add(string key, string value)
            {
                KeysValues.Add(key, value);
            }
            public bool Remove(string key)
            {
                return KeysValues.Remove(key);
            }
            public bool TryGetValue(string key, out string value)
            {
                return KeysValues.TryGetValue(key, out value);
            }
            /// <summary>
            /// Reading a missing key throws KeyNotFoundException. Setting a key adds it or replaces
            /// its value.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    return KeysValues[key];
                }
                set
                {
                    KeysValues[key] = value;
                }
            }
            public ICollection<string> Keys
            {
                get { return KeysValues.Keys; }
            }
            public ICollection<string> Values
            {
                get { return KeysValues.Values; }
            }
        }

        /// <summary>
        /// Sections are stored by their Name at the time they are added. Later lookups go only by
        /// that key, not by the Section object.
        /// </summary>
        public class SectionsCollection : ICollection<Section>
        {
            private Dictionary<string, Section> Sections
            {
                get { return sectionsDictionary; }
            }
            public bool IsReadOnly
            {
                get { return false; }
            }

            private readonly Dictionary<string, Section> sectionsDictionary = new Dictionary<string, Section>();

            /// <summary>
            /// The constructor is internal, so code outside this assembly can only get a collection
            /// through IniFile.Sections.
            /// </summary>
            internal SectionsCollection()
            {
            }
            public Section this[string name]
            {
                get
                {
                    return Sections[name];
                }
                set
                {
                    // The value is stored under the given name even if value.Name differs, so
                    // Contains(value) and Remove(value) may then miss it.
                    Sections[name] = value;
                }
            }
            public void Add(Section item)
            {
                Sections.Add(item.Name, item);
            }
            /// <summary>
            /// This creates an empty section and returns it so the caller can fill it. A name that
            /// is already present throws before anything is stored.
            /// </summary>
            public Section Add(string name)
            {
                var newSection = new Section(name);
                Sections.Add(name, newSection);
                return newSection;
            }
            public void Clear()
            {
                Sections.Clear();
            }
            /// <summary>
            /// Only the name is compared, so a different Section object with the same name counts
            /// as contained.
            /// </summary>
            public bool Contains(Section item)
            {
                return Contains(item.Name);
            }
            public bool Contains(string name)
            {
                return Sections.ContainsKey(name);
            }
            public void CopyTo(Section[] array, int arrayIndex)
            {
                Sections.Values.CopyTo(array, arrayIndex);
            }
            /// <summary>
            /// This copies the section names, not the Section objects.
            /// </summary>
            public void CopyTo(string[] array, int arrayIndex)
            {
                Sections.Keys.CopyTo(array, arrayIndex);
            }
            public bool Remove(Section item)
            {
                return Remove(item.Name);
            }
            public bool Remove(string name)
            {
                return Sections.Remove(name);
            }
            public int Count
            {
                get { return Sections.Count; }
            }
            /// <summary>
            /// Enumeration yields the Section objects only. Use a Section's Name to get back its
            /// key.
            /// </summary>
            public IEnumerator<Section> GetEnumerator()
            {
                return Sections.Values.GetEnumerator();
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
