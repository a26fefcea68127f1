/*
 * Holds the list of per-installation-set annotation records and gives the whole list the same XML
 * round trip as a single record. It can be serialized to a string or a file and loaded back, and
 * the bool overloads report failure instead of throwing. InstallationSetUserAnnotation uses it as
 * the on-disk container: SaveUserAnnotations fills and saves one, and LoadUserAnnotations loads
 * one and walks its records.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView {
    using System.Xml.Serialization;
    using System.IO;
    using System.Xml;
    using System.ComponentModel;
    
    
    public class InstallationSetUserAnnotations : INotifyPropertyChanged {
        
        /// <summary>
        /// Every record saved to or loaded from the annotations file sits in this list, in file
        /// order.
        /// </summary>
        private System.Collections.Generic.List<InstallationSetUserAnnotation> installationSetUserAnnotationField;
        
        private static XmlSerializer serializer;
        public InstallationSetUserAnnotations() {
            // The list is created up front so that SaveUserAnnotations can add records straight
            // away, without a null check.
            this.installationSetUserAnnotationField = new System.Collections.Generic.List<InstallationSetUserAnnotation>();
        }
        public System.Collections.Generic.List<InstallationSetUserAnnotation> InstallationSetUserAnnotation {
            get {
                return this.installationSetUserAnnotationField;
            }
            // List<T> compares by reference. Assigning a different list therefore raises
            // PropertyChanged even when its contents are equal, while assigning the same instance
            // raises nothing. Changes to the list's contents raise nothing at all.
            set {
                if ((this.installationSetUserAnnotationField != null)) {
                    if ((this.installationSetUserAnnotationField.Equals(value) != true)) {
                        this.installationSetUserAnnotationField = value;
                        this.OnPropertyChanged("InstallationSetUserAnnotation");
                    }
                }
                else {
                    this.installationSetUserAnnotationField = value;
                    this.OnPropertyChanged("InstallationSetUserAnnotation");
                }
            }
        }
        /// <summary>
        /// Built on first use and shared by every instance, so the serializer for this type and its
        /// record type is created once.
        /// </summary>
        private static XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new XmlSerializer(typeof(InstallationSetUserAnnotations));
                }
                return serializer;
            }
        }
        #region Serialize/Deserialize
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName) {
            if ((this.PropertyChanged != null)) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// Serializes current InstallationSetUserAnnotations object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize() {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try {
                memoryStream = new MemoryStream();
                // The serializer writes every record in the list. The stream is then rewound so
                // the reader starts at the beginning of the XML.
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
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
        /// Deserializes workflow markup into an InstallationSetUserAnnotations object
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotations obj, out System.Exception exception) {
            // Both outputs are cleared first, so a failure leaves obj null and the exception is
            // handed back instead of thrown.
            exception = null;
            obj = null;
            try {
                obj = Deserialize(xml);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        public static bool Deserialize(string xml, out InstallationSetUserAnnotations obj) {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
        
        public static InstallationSetUserAnnotations Deserialize(string xml) {
            StringReader stringReader = null;
            try {
                stringReader = new StringReader(xml);
                // XML whose root does not match this type makes XmlSerializer throw
                // InvalidOperationException, which the bool overloads report as false.
                return ((InstallationSetUserAnnotations)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Serializes current InstallationSetUserAnnotations object into file
        /// </summary>
        /// <param name="fileName">full path of outupt xml file</param>
        /// <param name="exception">output Exception value if failed</param>
        /// <returns>true if can serialize and save into file; otherwise, false</returns>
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
            StreamWriter streamWriter = null;
            try {
                string xmlString = this.Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                // CreateText replaces any existing file with the same name and writes UTF-8.
                // SaveUserAnnotations deletes the old file before this as well.
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotations object
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotations obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        /// <summary>
        /// LoadUserAnnotations calls this overload. The exception is discarded, so the caller
        /// learns only that loading failed.
        /// </summary>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotations obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        public static InstallationSetUserAnnotations LoadFromFile(string fileName) {
            FileStream file = null;
            StreamReader sr = null;
            try {
                // The file is opened read-only, so a missing or locked file throws, and the bool
                // overloads turn that into false.
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
        #endregion
    }
}
