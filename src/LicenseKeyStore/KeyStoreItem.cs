/*
 * Records one key-store file on disk and works out what it contains. An item is built from a file
 * name and a local folder, and Analyse then does the work: it clears the file's attributes, stores
 * an MD5 checksum, copies the file into a __backup subfolder and picks a FileKind from the
 * extension. Zip and piz archives are checked so that no entry lands outside their folder, and are
 * then extracted in place. Every .dsp file left in that folder becomes a child item, which is
 * tried as a keys file and then as a license file. The whole tree, including Items, Files and
 * ZipFileName, round-trips through XmlSerializer to strings or files.
 */
namespace torneTec.SessionManagerGUI.LicenseKeyStore {
    using System.Xml.Serialization;
    using torneTec.SessionManagerGUI.FileAccessor;
    using torneTec.SessionManagerGUI.UserMessages;
    using ICSharpCode.SharpZipLib.Zip;
    using System.IO;
    using System;
    using System.Xml;
    using System.ComponentModel;
    using System.Security.Cryptography;
    using System.Collections.Generic;
    using System.Text;
    
    
    public class KeyStoreItem : INotifyPropertyChanged {
        
        private string annotationField;
        
        private KeyStoreItemFiles filesField;
        
        private KeyStoreItemItems itemsField;
        
        private string checksumField;
        
        private string uuidField;
        
        private System.DateTime dateField;
        
        private string fileNameField;
        
        private string localPathField;
        
        private string pathField;
        
        private FileKind kindField;
        
        private bool validField;
        
        private bool removedField;
        
        /// <summary>
        /// Shared by every instance and built on first use through the Serializer property, so the
        /// serializer for this type is created once and then reused.
        /// </summary>
        private static XmlSerializer serializer;
        /// <summary>
        /// XmlSerializer needs this parameterless constructor. Uuid, Date and Kind stay at their
        /// defaults, and only the empty Items and Files containers are created, so AnalyseZip and
        /// Children can add to them without null checks.
        /// </summary>
        public KeyStoreItem() {
            this.itemsField = new KeyStoreItemItems();
            this.filesField = new KeyStoreItemFiles();
        }
        public string Annotation {
            get {
                return this.annotationField;
            }
            // Raises PropertyChanged only when the value really changes. While the field is still
            // null, any assignment raises it, even an assignment of null. The other string and
            // container setters follow the same pattern.
            set {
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
        
        public KeyStoreItemFiles Files {
            get {
                return this.filesField;
            }
            set {
                if ((this.filesField != null)) {
                    if ((this.filesField.Equals(value) != true)) {
                        this.filesField = value;
                        this.OnPropertyChanged("Files");
                    }
                }
                else {
                    this.filesField = value;
                    this.OnPropertyChanged("Files");
                }
            }
        }
        
        public KeyStoreItemItems Items {
            get {
                return this.itemsField;
            }
            set {
                if ((this.itemsField != null)) {
                    if ((this.itemsField.Equals(value) != true)) {
                        this.itemsField = value;
                        this.OnPropertyChanged("Items");
                    }
                }
                else {
                    this.itemsField = value;
                    this.OnPropertyChanged("Items");
                }
            }
        }
        
        public string Checksum {
            get {
                return this.checksumField;
            }
            set {
                if ((this.checksumField != null)) {
                    if ((this.checksumField.Equals(value) != true)) {
                        this.checksumField = value;
                        this.OnPropertyChanged("Checksum");
                    }
                }
                else {
                    this.checksumField = value;
                    this.OnPropertyChanged("Checksum");
                }
            }
        }
        
        public string Uuid {
            get {
                return this.uuidField;
            }
            set {
                if ((this.uuidField != null)) {
                    if ((this.uuidField.Equals(value) != true)) {
                        this.uuidField = value;
                        this.OnPropertyChanged("Uuid");
                    }
                }
                else {
                    this.uuidField = value;
                    this.OnPropertyChanged("Uuid");
                }
            }
        }
        
        public System.DateTime Date {
            get {
                return this.dateField;
            }
            set {
                // Value-type properties such as Date, Kind, Valid and Removed have no null branch
                // and compare directly, so assigning the current value raises nothing.
                if ((this.dateField.Equals(value) != true)) {
                    this.dateField = value;
                    this.OnPropertyChanged("Date");
                }
            }
        }
        
        public string FileName {
            get {
                return this.fileNameField;
            }
            set {
                if ((this.fileNameField != null)) {
                    if ((this.fileNameField.Equals(value) != true)) {
                        this.fileNameField = value;
                        this.OnPropertyChanged("FileName");
                    }
                }
                else {
                    this.fileNameField = value;
                    this.OnPropertyChanged("FileName");
                }
            }
        }
        
        public string LocalPath {
            get {
                return this.localPathField;
            }
            set {
                if ((this.localPathField != null)) {
                    if ((this.localPathField.Equals(value) != true)) {
                        this.localPathField = value;
                        this.OnPropertyChanged("LocalPath");
                    }
                }
                else {
                    this.localPathField = value;
                    this.OnPropertyChanged("LocalPath");
                }
            }
        }
        
        public string Path {
            get {
                return this.pathField;
            }
            set {
                if ((this.pathField != null)) {
                    if ((this.pathField.Equals(value) != true)) {
                        this.pathField = value;
                        this.OnPropertyChanged("Path");
                    }
                }
                else {
                    this.pathField = value;
                    this.OnPropertyChanged("Path");
                }
            }
        }
        
        public FileKind Kind {
            get {
                return this.kindField;
            }
            set {
                if ((this.kindField.Equals(value) != true)) {
                    this.kindField = value;
                    this.OnPropertyChanged("Kind");
                }
            }
        }
        
        public bool Valid {
            get {
                return this.validField;
            }
            set {
                if ((this.validField.Equals(value) != true)) {
                    this.validField = value;
                    this.OnPropertyChanged("Valid");
                }
            }
        }
        
        public bool Removed {
            get {
                return this.removedField;
            }
            set {
                if ((this.removedField.Equals(value) != true)) {
                    this.removedField = value;
                    this.OnPropertyChanged("Removed");
                }
            }
        }
        private static XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new XmlSerializer(typeof(KeyStoreItem));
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
        /// Serializes current KeyStoreItem object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize() {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try {
                memoryStream = new MemoryStream();
                // XmlSerializer leaves the stream position at the end of what it wrote, so the
                // stream is rewound before the reader reads the XML text back.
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
        /// Deserializes workflow markup into an KeyStoreItem object
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize</param>
        /// <param name="obj">Output KeyStoreItem object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool Deserialize(string xml, out KeyStoreItem obj, out System.Exception exception) {
            // Both outputs are cleared first, so a failure leaves obj null. Any exception from
            // parsing or casting is captured in exception instead of being thrown.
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
        
        /// <summary>
        /// Discards the exception and reports only success or failure.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItem obj) {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
        
        public static KeyStoreItem Deserialize(string xml) {
            StringReader stringReader = null;
            try {
                stringReader = new StringReader(xml);
                // XmlSerializer reports XML that does not match the KeyStoreItem layout as an
                // InvalidOperationException, which the bool overloads turn into a false result.
                return ((KeyStoreItem)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Serializes current KeyStoreItem object into file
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
                // CreateText creates the file or truncates an existing one and writes UTF-8.
                // WriteLine adds a line break after the XML text.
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
        /// Deserializes xml markup from file into an KeyStoreItem object
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize</param>
        /// <param name="obj">Output KeyStoreItem object</param>
        /// <param name="exception">output Exception value if deserialize failed</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false</returns>
        public static bool LoadFromFile(string fileName, out KeyStoreItem obj, out System.Exception exception) {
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
        
        public static bool LoadFromFile(string fileName, out KeyStoreItem obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        public static KeyStoreItem LoadFromFile(string fileName) {
            FileStream file = null;
            StreamReader sr = null;
            try {
                // The file is opened read-only, so a missing file throws FileNotFoundException,
                // which the bool overloads report as false.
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
        /// Starts a fresh, unanalysed item with the current local time as Date and a new GUID
        /// string as Uuid. Kind is Unknown and Valid is false until Analyse or AnalyseDspFile
        /// decides otherwise. AnalyseZip builds its child items with this constructor.
        /// </summary>
        public KeyStoreItem(string fileName, string path, string localPath) {
            this.FileName = fileName;
            this.Path = path;
            this.LocalPath = localPath;
            this.Date = System.DateTime.Now;
            this.Kind = FileKind.Unknown;
            this.Uuid = System.Guid.NewGuid().ToString();
            this.Valid = false;
            this.itemsField = new KeyStoreItemItems();
            this.filesField = new KeyStoreItemFiles();
        }
        private FileInfo localFullPath;
        [System.Xml.Serialization.XmlIgnore()]
        internal System.IO.FileInfo LocalFullPath {
            get {
                // Built once from LocalPath and FileName and then cached, so changing either
                // property later does not move it. For example, LocalPath C:\store and FileName
                // keys.dsp give C:\store\keys.dsp.
                if ((this.localFullPath == null)) {
                    this.localFullPath = new System.IO.FileInfo(System.IO.Path.Combine(this.LocalPath, this.FileName));
                }
                return this.localFullPath;
            }
        }
        /// <summary>
        /// Exposes the child list held in Items under a second name. XmlSerializer ignores it, so
        /// the children are not written twice.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public IList<KeyStoreItem> Children {
            get {
                return this.Items.Item;
            }
        }
        /// <summary>
        /// The steps run in a fixed order and nothing here catches exceptions, so a failure in the
        /// checksum or the backup stops analysis before Kind is set. Attributes are cleared first
        /// because ComputeMD5 opens the file with File.Open in FileMode.Open, which asks for
        /// read-write access and would fail on a read-only file.
        /// </summary>
        internal void Analyse() {
            // Make sure attributes of fs object are normal.
            this.LocalFullPath.Attributes = FileAttributes.Normal;

            // Create Md5 checksum from local file.
            this.ComputeMD5();
            // The backup is taken before a piz file is renamed and before any archive is
            // extracted, so __backup holds the file as it arrived. CopyTo does not overwrite, so a
            // file whose backup already exists throws here.
            this.CreateBackup();

            // The extension is compared in lower case, so PACK.ZIP and pack.zip both take this
            // branch. For a .dsp file, the kind is left to AnalyseDspFile.
            if (this.LocalFullPath.Extension.ToLower() == ".zip") {
                this.Kind = FileKind.ZipFile;
                this.AnalyseZip(false);
            }
            else if (this.LocalFullPath.Extension.ToLower() == ".piz") {
                this.Kind = FileKind.PizFile;
                this.AnalyseZip(true);
            }
            else if (this.LocalFullPath.Extension.ToLower() == ".dsp") {
                AnalyseDspFile(this);
            }
            else {
                this.Kind = FileKind.Unknown;
                this.Valid = false;
            }

            // CreateSubdirectory returns the existing folder when info is already there, so
            // analysing again does not fail at this step.
            this.LocalFullPath.Directory.CreateSubdirectory("info");
        }
        private void CreateBackup() {
            // The backup goes into __backup beside the analysed file and keeps the same file name.
            var backupDirInfo = this.LocalFullPath.Directory.CreateSubdirectory("__backup");
            string destName = System.IO.Path.Combine(backupDirInfo.FullName, this.LocalFullPath.Name);
            this.LocalFullPath.CopyTo(destName);
        }
        /// <summary>
        /// Tries the keys reader before the license reader, and the first one that loads sets Kind
        /// and marks the item valid. An exception from either reader is logged and leaves the item
        /// Unknown and invalid instead of reaching the caller.
        /// </summary>
        private static void AnalyseDspFile(KeyStoreItem keyStoreItem) {
            try {
                // Determine file kind
                if (TryAsKeyFile(keyStoreItem)) {
                    keyStoreItem.Kind = FileKind.KeyFile;
                    keyStoreItem.Valid = true;
                }
                else if (TryAsRuntimeFile(keyStoreItem)) {
                    keyStoreItem.Kind = FileKind.RuntimeFile;
                    keyStoreItem.Valid = true;
                }
                else {
                    keyStoreItem.Kind = FileKind.Unknown;
                    keyStoreItem.Valid = false;
                }
            }
            catch (Exception ex) {
                MessageHandler.GetInstance().WriteExceptionToLog(string.Format("Failed to analyse dsp file: '{0}'.", keyStoreItem.LocalPath), ex, true);
                keyStoreItem.Kind = FileKind.Unknown;
                keyStoreItem.Valid = false;
            }
        }
        /// <summary>
        /// Only a file named license.dsp, in any letter case, is passed to
        /// RuntimeLicenseFileAccessor. Any other name returns false without reading the file.
        /// </summary>
        private static bool TryAsRuntimeFile(KeyStoreItem keyStoreItem) {
            bool result = false;
            string fileName = keyStoreItem.LocalFullPath.FullName;
            string controlFileName = System.IO.Path.GetFileName(keyStoreItem.LocalFullPath.FullName);
             
            if (controlFileName.ToLower() == "license.dsp") {
                var rtlFileAccessor = new RuntimeLicenseFileAccessor();
                result = rtlFileAccessor.TryLoad(fileName);
            }
            return result;
        }
        /// <summary>
        /// Only a file named keys.dsp, in any letter case, is passed to
        /// InstallationKeyFileAccessor. Any other name returns false without reading the file.
        /// </summary>
        private static bool TryAsKeyFile(KeyStoreItem keyStoreItem) {
            bool result = false;
            string fileName = keyStoreItem.LocalFullPath.FullName;
            string controlFileName = System.IO.Path.GetFileName(keyStoreItem.LocalFullPath.FullName);

            if (controlFileName.ToLower() == "keys.dsp") {
                var keyFileAccessor = new InstallationKeyFileAccessor();
                result = keyFileAccessor.TryLoad(fileName);
            }
            return result;
        }

        /// <summary>
        /// For a piz file, the archive is first renamed in place to the same base name with .zip,
        /// so C:\store\pack.piz becomes C:\store\pack.zip. In either case ZipFileName ends up
        /// holding the path of the archive to extract.
        /// </summary>
        private void AnalyseZip(bool pizFile) {
            // Rename PIZ to ZIP if we have a PIZ file.
            if (pizFile) {
                this.ZipFileName = System.IO.Path.GetFileNameWithoutExtension(this.LocalFullPath.FullName) + ".zip";
                this.ZipFileName = System.IO.Path.Combine(this.LocalFullPath.Directory.FullName, this.ZipFileName);
                // This rename is outside the try, so if the target .zip already exists, the
                // exception reaches the caller of Analyse.
                this.LocalFullPath.MoveTo(this.ZipFileName);
            }
            else {
                this.ZipFileName = this.LocalFullPath.FullName;
            }

            // Extract Zip file
            try {
                FastZip fastZip = new FastZip();
                fastZip.CreateEmptyDirectories = true;
                fastZip.RestoreAttributesOnExtract = true;
                fastZip.RestoreDateTimeOnExtract = true;
                // A null filter makes FastZip extract every entry.
                string fileFilter = null;
                // The entry check runs before extraction, so an archive with an entry that would
                // land outside the folder throws and nothing is extracted. The catch below logs
                // the failure and marks the item invalid.
                EnsureEntriesInsideDirectory(this.ZipFileName, this.LocalFullPath.Directory.FullName);
                fastZip.ExtractZip(this.ZipFileName, this.LocalFullPath.Directory.FullName, fileFilter);
            }
            catch (System.Exception ex) {
                MessageHandler.GetInstance().WriteExceptionToLog("Failed to unzip the keystoreitem.", ex, true);
                this.Valid = false;
            }

            // Create Key store item for each dsp file.
            foreach (var file in this.LocalFullPath.Directory.EnumerateFiles("*.dsp")) {
                this.Files.File.Add(file.FullName);
                KeyStoreItem keyStoreItem = new KeyStoreItem(System.IO.Path.GetFileName(file.FullName), this.Path, file.DirectoryName);
                this.Items.Item.Add(keyStoreItem);
                AnalyseDspFile(keyStoreItem);
            }
        }
        /// <summary>
        /// Resolves each entry name against the target folder and requires the result to stay under
        /// it, ignoring case. The separator is appended so that a base of C:\store\ cannot also
        /// accept C:\store2\x. For example, sub\keys.dsp resolves to C:\store\sub\keys.dsp and
        /// passes, while ..\..\x.dsp resolves outside the folder and throws InvalidDataException.
        /// </summary>
        private static void EnsureEntriesInsideDirectory(string zipFileName, string targetDirectory) {
            string basePath = System.IO.Path.GetFullPath(targetDirectory);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            ZipFile zipFile = new ZipFile(zipFileName);
            try {
                foreach (ZipEntry entry in zipFile) {
                    string entryPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, entry.Name));
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException(string.Format("Zip entry '{0}' lies outside the extraction folder.", entry.Name));
                    }
                }
            }
            finally {
                // Closes the archive before FastZip opens it again for extraction.
                zipFile.Close();
            }
        }
        /// <summary>
        /// The MD5 digest is 16 bytes and each byte is written as two lowercase hex digits, so
        /// Checksum becomes a 32-character string. Setting it raises PropertyChanged only when the
        /// value differs.
        /// </summary>
        internal void ComputeMD5() {
            string inputFile = this.LocalFullPath.FullName;

            MD5 md5 = MD5.Create();

            StringBuilder sBuilder = new StringBuilder();

            using (var fStream = File.Open(inputFile, FileMode.Open)) {
                // Compute the hash of the file content.
                byte[] data = md5.ComputeHash(fStream);

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++) {
                    sBuilder.Append(data[i].ToString("x2").ToLower());
                }
            }
            // Store the hexadecimal string.
            this.Checksum = sBuilder.ToString();
        }
        /// <summary>
        /// Set only by AnalyseZip. As a public read-write property, it is also written to and read
        /// from the XML.
        /// </summary>
        public string ZipFileName {
            get;
            set;
        }
    }
}
