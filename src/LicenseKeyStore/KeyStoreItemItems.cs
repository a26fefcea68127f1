/*
 * Holds a list of KeyStoreItem objects that XmlSerializer writes as repeated Item elements under a
 * root element with no namespace, with change notification and helpers to turn the list into XML
 * text or a file and back. One lazily built serializer, shared by every instance, handles both
 * directions. SaveToFile goes through Serialize, and LoadFromFile reads the file and passes its
 * text to Deserialize. How each KeyStoreItem looks inside its Item element is decided by the
 * KeyStoreItem type.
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
    public class KeyStoreItemItems : INotifyPropertyChanged {
        
        /// <summary>
        /// Created empty by the constructor, so Item is never null unless a caller sets it to null.
        /// </summary>
        private System.Collections.Generic.List<KeyStoreItem> itemField;
        
        private static System.Xml.Serialization.XmlSerializer serializer;
        
        public KeyStoreItemItems() {
            this.itemField = new System.Collections.Generic.List<KeyStoreItem>();
        }
        
        /// <summary>
        /// Without a wrapping element each KeyStoreItem becomes an Item element placed directly
        /// under the root.
        /// </summary>
        [XmlElementAttribute("Item")]
        public System.Collections.Generic.List<KeyStoreItem> Item {
            get {
                return this.itemField;
            }
            set {
                if ((null != this.itemField)) {
                    // Reference comparison: a new list with the same items counts as a change and
                    // raises PropertyChanged("Item"), while reassigning the current list is
                    // ignored.
                    if ((false == this.itemField.Equals(value))) {
                        this.itemField = value;
                        this.OnPropertyChanged("Item");
                    }
                }
                else {
                    // Only when the field was null: stores and notifies without comparing.
                    this.itemField = value;
                    this.OnPropertyChanged("Item");
                }
            }
        }
        
        private static System.Xml.Serialization.XmlSerializer Serializer {
            get {
                // The static cache means the XmlSerializer for this type is generated once and
                // reused by Serialize and Deserialize.
                if ((KeyStoreItemItems.serializer == null)) {
                    KeyStoreItemItems.serializer = new System.Xml.Serialization.XmlSerializer(typeof(KeyStoreItemItems));
                }
                return KeyStoreItemItems.serializer;
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public virtual void OnPropertyChanged(string propertyName) {
            // The local copy guards against the event becoming null between the check and the
            // invocation.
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
                KeyStoreItemItems.Serializer.Serialize(memoryStream, this);
                // Rewinding is required; without it the reader would start where the serializer
                // stopped writing and return an empty string.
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
        /// On any exception obj is null, exception holds it and false is returned; nothing
        /// propagates to the caller.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItemItems obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = KeyStoreItemItems.Deserialize(xml);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Same as the three-argument overload, but the exception is thrown away and only success
        /// is reported.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItemItems obj) {
            System.Exception exception = null;
            return KeyStoreItemItems.Deserialize(xml, out obj, out exception);
        }
        
        public static KeyStoreItemItems Deserialize(string xml) {
            System.IO.StringReader stringReader = null;
            try {
                stringReader = new System.IO.StringReader(xml);
                // The cast succeeds only when the root matches this type; otherwise the serializer
                // throws before it.
                return ((KeyStoreItemItems)(KeyStoreItemItems.Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader))));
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
                // The XML is built before the file is touched, so a failing Serialize never
                // truncates an existing file; the file gets the XML plus a trailing line break.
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
        
        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = KeyStoreItemItems.LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj) {
            System.Exception exception = null;
            return KeyStoreItemItems.LoadFromFile(fileName, out obj, out exception);
        }
        
        public static KeyStoreItemItems LoadFromFile(string fileName) {
            System.IO.FileStream fileStream = null;
            System.IO.StreamReader streamReader = null;
            try {
                // Opened read-only, and a missing path throws; on success the whole content goes
                // through Deserialize, so both entry points parse the same way.
                fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                streamReader = new System.IO.StreamReader(fileStream);
                string xmlString = streamReader.ReadToEnd();
                streamReader.Close();
                fileStream.Close();
                return KeyStoreItemItems.Deserialize(xmlString);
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
