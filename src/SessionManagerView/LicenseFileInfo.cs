/*
 * Holds a license file path that is fixed at construction. Its change event fires only when a
 * caller invokes OnPropertyChanged, since Path has no public setter.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using System.ComponentModel;

    public class LicenseFileInfo : INotifyPropertyChanged
    {
        public LicenseFileInfo(string path)
        {
            this.Path = path;
        }

        public string Path { get; private set; }
        #region INotifyProperyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(String property)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
    }
}
