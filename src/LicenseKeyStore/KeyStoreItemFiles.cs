/*
 * Wraps a list of file name strings that XmlSerializer writes as repeated File elements under a
 * root element with no namespace, and adds change notification plus conversion to and from XML
 * text and files. Serialize and SaveToFile turn the instance into XML through one cached
 * serializer. Deserialize and LoadFromFile go the other way, and LoadFromFile reads the whole file
 * and hands the text to Deserialize. Each throwing method has a try-style overload that returns
 * false and passes back the caught exception.
 */
namespace torneTec.SessionManagerGUI.LicenseKeyStore {
    using System.Xml.Serialization;
    using System.IO;
    using System.Xml;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    
    
    [XmlTypeAttribute(AnonymousType=true)]
    [XmlRootAttribute(Namespace="", IsNullable=false)]
    public class KeyStoreItemFiles : INotifyPropertyChanged {
        
        /// <summary>
        /// Backing list for File; the constructor creates it empty, so it is null only after a
        /// caller assigns null.
        /// </summary>
        private System.Collections.Generic.List<string> fileField;
        
        private static System.Xml.Serialization.XmlSerializer serializer;
        
        public KeyStoreItemFiles() {
            this.fileField = new System.Collections.Generic.List<string>();
        }
        
        /// <summary>
        /// XmlElement on a list writes each string as its own File element directly under the root,
        /// with no wrapping list element.
        /// </summary>
        [XmlElementAttribute("File")]
        public System.Collections.Generic.List<string> File {
            get {
                return this.fileField;
            }
            set {
                if ((null != this.fileField)) {
                    // List.Equals compares references, so assigning a different list with
                    // identical contents still replaces the field and raises PropertyChanged;
                    // assigning the same instance does nothing.
                    if ((false == this.fileField.Equals(value))) {
                        this.fileField = value;
                        this.OnPropertyChanged("File");
                    }
                }
                else {
                    // Reached only when the field is null; the value is stored and notified
                    // without comparison, even if it is null again.
                    this.fileField = value;
                    this.OnPropertyChanged("File");
                }
            }
        }
        
        private static System.Xml.Serialization.XmlSerializer Serializer {
            get {
                // Built on first use and then reused by every instance, since generating an
                // XmlSerializer for a type is costly.
                if ((KeyStoreItemFiles.serializer == null)) {
                    KeyStoreItemFiles.serializer = new System.Xml.Serialization.XmlSerializer(typeof(KeyStoreItemFiles));
                }
                return KeyStoreItemFiles.serializer;
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public virtual void OnPropertyChanged(string propertyName) {
            // Copying the handler first means an unsubscribe between the check and the call cannot
            // turn the invocation into a null call.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        public virtual string Serialize() {
            System.IO.StreamReader streamReader = null;
            System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new System.IO.MemoryStream();
                KeyStoreItemFiles.Serializer.Serialize(memoryStream, this);
                // Writing leaves the stream at its end, so it is rewound to 0 before the reader
                // reads the XML back as text.
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Never throws: on any failure obj stays null, the cause goes to exception and the result
        /// is false.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItemFiles obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = KeyStoreItemFiles.Deserialize(xml);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool Deserialize(string xml, out KeyStoreItemFiles obj) {
            System.Exception exception = null;
            return KeyStoreItemFiles.Deserialize(xml, out obj, out exception);
        }
        
        public static KeyStoreItemFiles Deserialize(string xml) {
            System.IO.StringReader stringReader = null;
            try {
                stringReader = new System.IO.StringReader(xml);
                // Throws on malformed XML or a root element that does not match this type; a null
                // xml makes the StringReader constructor throw first.
                return ((KeyStoreItemFiles)(KeyStoreItemFiles.Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out System.Exception exception) {
            exception = null;
            try {
                this.SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public virtual void SaveToFile(string fileName) {
            System.IO.StreamWriter streamWriter = null;
            try {
                // Serializing before opening the file means a serialization error leaves an
                // existing file untouched; CreateText then creates or truncates it, and WriteLine
                // adds a line break after the XML.
                string xmlString = this.Serialize();
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                streamWriter = fileInfo.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out KeyStoreItemFiles obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = KeyStoreItemFiles.LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out KeyStoreItemFiles obj) {
            System.Exception exception = null;
            return KeyStoreItemFiles.LoadFromFile(fileName, out obj, out exception);
        }
        
        public static KeyStoreItemFiles LoadFromFile(string fileName) {
            System.IO.FileStream fileStream = null;
            System.IO.StreamReader streamReader = null;
            try {
                // FileMode.Open throws if the file is missing; the text is read in full and parsed
                // by Deserialize, so file loading and string parsing share one path.
                fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                streamReader = new System.IO.StreamReader(fileStream);
                string xmlString = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                return KeyStoreItemFiles.Deserialize(xmlString);
            }
            finally {
                if ((fileStream != null)) {
                    fileStream.Dispose();
                }
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
            }
        }
    }
}
