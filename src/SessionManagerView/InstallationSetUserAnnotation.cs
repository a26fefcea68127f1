/*
 * Holds a user's free-text annotation for one installation set, keyed by the set's display name
 * and root directory, and keeps these annotations across runs. SaveUserAnnotations copies each
 * InstallationSetInfo into one of these records, collects them in an
 * InstallationSetUserAnnotations list and writes that list to a fixed-name XML file in the
 * application data folder. LoadUserAnnotations reads that file back and copies each matching
 * annotation onto the InstallationSetInfo objects. A single record can also round-trip through
 * XmlSerializer to a string or a file, and its properties raise change notifications.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView {
    using System.Xml.Serialization;
    using System.IO;
    using System.Xml;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using torneTec.SessionManagerGUI.UserMessages;
    
    
    public class InstallationSetUserAnnotation : INotifyPropertyChanged {
        
        /// <summary>
        /// Holds only the file name. Save and load both look it up in the application data folder,
        /// so that folder holds a single shared annotations file.
        /// </summary>
        private const string UserAnnotationFile = "InstallationSetUserAnnotation.xml";
        
        private string annotationField;
        
        private string rootPathField;
        
        private string uniqueNameField;
        
        private static XmlSerializer serializer;
        /// <summary>
        /// XmlSerializer needs this parameterless constructor, and all fields start as null.
        /// </summary>
        public InstallationSetUserAnnotation() {
        }
        public string Annotation {
            get {
                return this.annotationField;
            }
            set {
                // Raises PropertyChanged only when the value really changes. While the field is
                // still null, any assignment raises it, even an assignment of null. RootPath and
                // UniqueName follow the same pattern.
                if ((this.annotationField != null)) {
                    if ((this.annotationField.Equals(value) != true)) {
                        this.annotationField = value;
                        this.OnPropertyChanged("Annotation");
                    }
                }
                else {
                    this.annotationField = value;
                    this.OnPropertyChanged("Annotation");
                }
            }
        }
        
        public string RootPath {
            get {
                return this.rootPathField;
            }
            set {
                if ((this.rootPathField != null)) {
                    if ((this.rootPathField.Equals(value) != true)) {
                        this.rootPathField = value;
                        this.OnPropertyChanged("RootPath");
                    }
                }
                else {
                    this.rootPathField = value;
                    this.OnPropertyChanged("RootPath");
                }
            }
        }
        
        public string UniqueName {
            get {
                return this.uniqueNameField;
            }
            set {
                if ((this.uniqueNameField != null)) {
                    if ((this.uniqueNameField.Equals(value) != true)) {
                        this.uniqueNameField = value;
                        this.OnPropertyChanged("UniqueName");
                    }
                }
                else {
                    this.uniqueNameField = value;
                    this.OnPropertyChanged("UniqueName");
                }
            }
        }
        /// <summary>
        /// Built on first use and shared by every instance, so the serializer for this type is
        /// created once.
        /// </summary>
        private static XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new XmlSerializer(typeof(InstallationSetUserAnnotation));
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
        /// Serializes current InstallationSetUserAnnotation object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize() {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try {
                memoryStream = new MemoryStream();
                // The stream is left positioned after the written XML, so it is rewound before the
                // reader reads the text back.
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
        /// Deserializes workflow markup into an InstallationSetUserAnnotation object
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotation obj, out System.Exception exception) {
            // Both outputs are cleared first, so a failure leaves obj null. Any exception is
            // captured in exception instead of being thrown.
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
        
        public static bool Deserialize(string xml, out InstallationSetUserAnnotation obj) {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
        
        public static InstallationSetUserAnnotation Deserialize(string xml) {
            StringReader stringReader = null;
            try {
                stringReader = new StringReader(xml);
                // XmlSerializer reports XML that does not match this type as an
                // InvalidOperationException, which the bool overloads turn into false.
                return ((InstallationSetUserAnnotation)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Serializes current InstallationSetUserAnnotation object into file
        /// </summary>
        /// <param name="fileName">full path of output xml file</param>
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
                streamWriter = xmlFile.CreateText();
                // CreateText creates the file or truncates an existing one and writes UTF-8.
                // WriteLine adds a trailing line break.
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
        /// Deserializes xml markup from file into an InstallationSetUserAnnotation object
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotation obj, out System.Exception exception) {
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
        
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotation obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        public static InstallationSetUserAnnotation LoadFromFile(string fileName) {
            FileStream file = null;
            StreamReader sr = null;
            try {
                // The file is opened read-only, so a missing file throws and the bool overloads
                // report false.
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
        
        /// <summary>
        /// When the application data folder cannot be obtained, this only logs. Otherwise it
        /// deletes the old file first, then writes a new one holding one record per installation
        /// set, in collection order. Any failure is logged rather than thrown, and a failure after
        /// the delete leaves no annotations file at all.
        /// </summary>
        internal static void SaveUserAnnotations(ObservableCollection<InstallationSetInfo> installationSetInfos) {
            DirectoryInfo appDataPath = null;
            if (ApplicationState.GetInstance().TryGetAppDataPath(out appDataPath)) {
                try {
                    // Remove a previously written annotations file.
                    FileInfo[] existingFiles = appDataPath.GetFiles(UserAnnotationFile);
                    for (int i = 0; i < existingFiles.Length; i++) {
                        existingFiles[i].Attributes = FileAttributes.Normal;
                        existingFiles[i].Delete();
                    }

                    InstallationSetUserAnnotations annotations = new InstallationSetUserAnnotations();
                    foreach (InstallationSetInfo installationSetInfo in installationSetInfos) {
                        InstallationSetUserAnnotation annotation = new InstallationSetUserAnnotation();
                        annotation.Annotation = installationSetInfo.Annotation;
                        annotation.RootPath = installationSetInfo.RootDirectory;
                        // DisplayName is stored as UniqueName and, together with RootDirectory,
                        // forms the key that LoadUserAnnotations matches on.
                        annotation.UniqueName = installationSetInfo.DisplayName;
                        annotations.InstallationSetUserAnnotation.Add(annotation);
                    }
                    annotations.SaveToFile(System.IO.Path.Combine(appDataPath.FullName, UserAnnotationFile));
                }
                catch (System.Exception ex) {
                    MessageHandler.GetInstance().WriteExceptionToLog("Failed creating user annotations file.", ex, true);
                }
            }
            else {
                MessageHandler.GetInstance().WriteToLog("Failed saving user annotations.", true);
            }
        }
        
        /// <summary>
        /// Applies stored annotations to the given sets, and a set with no stored match keeps its
        /// current Annotation. A missing file changes nothing. An unreadable file is skipped
        /// without a log entry, because the bool LoadFromFile overload drops the exception.
        /// </summary>
        internal static void LoadUserAnnotations(ObservableCollection<InstallationSetInfo> installationSetInfos) {
            DirectoryInfo appDataPath = null;
            if (ApplicationState.GetInstance().TryGetAppDataPath(out appDataPath)) {
                try {
                    FileInfo[] existingFiles = appDataPath.GetFiles(UserAnnotationFile);
                    if (existingFiles.Length != 0) {
                        InstallationSetUserAnnotations annotations = null;
                        if (InstallationSetUserAnnotations.LoadFromFile(existingFiles[0].FullName, out annotations)) {
                            foreach (InstallationSetInfo installationSetInfo in installationSetInfos) {
                                foreach (InstallationSetUserAnnotation annotation in annotations.InstallationSetUserAnnotation) {
                                    // Both the name and the root directory must match, ignoring
                                    // case. For example, a set shown as Demo under C:\Sets\Demo
                                    // takes the record stored as demo under c:\sets\demo. If
                                    // several records match, the last one in the file wins. A null
                                    // DisplayName or RootDirectory throws here, the catch logs it,
                                    // and the remaining sets stay unannotated.
                                    if (installationSetInfo.DisplayName.Equals(annotation.UniqueName, System.StringComparison.InvariantCultureIgnoreCase)
                                        && installationSetInfo.RootDirectory.Equals(annotation.RootPath, System.StringComparison.InvariantCultureIgnoreCase)) {
                                        installationSetInfo.Annotation = annotation.Annotation;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex) {
                    MessageHandler.GetInstance().WriteExceptionToLog("Failed creating user annotations file.", ex, true);
                }
            }
            else {
                MessageHandler.GetInstance().WriteToLog("Failed saving user annotations.", true);
            }
        }
    }
}
