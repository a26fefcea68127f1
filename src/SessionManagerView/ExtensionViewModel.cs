/*
 * Wraps an IProductExtension for display: IssueId and Version pass straight through, and the
 * extension's kind is turned into a readable label.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView {
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Enums;
    
    
    public class ExtensionViewModel {
        
        private ProductViewModel pvModel;
        
        private IProductExtension productExtension;
        
        /// <summary>
        /// The wrapped extension is read on every property access, so no value is copied when the
        /// view model is created.
        /// </summary>
        public ExtensionViewModel(ProductViewModel pvModel, IProductExtension extension) {
            this.pvModel = pvModel;
            this.productExtension = extension;
        }
        
        public string IssueId {
            get {
                return this.productExtension.IssueId;
            }
        }
        
        /// <summary>
        /// Hotfix, Patch and ServicePack each get their own label, and any other ExtensionKind
        /// value falls back to Product Extension.
        /// </summary>
        public string Kind {
            get {
                switch (this.productExtension.Kind) {
                    case ExtensionKind.Hotfix:
                        return "Hotfix";
                    case ExtensionKind.Patch:
                        return "Patch";
                    case ExtensionKind.ServicePack:
                        return "Service Pack";
                    default:
                        return "Product Extension";
                }
            }
        }
        
        public string Version {
            get {
                return this.productExtension.Version;
            }
        }
    }
}
