/*
 * Wraps the products of one installation set for display, each with view models for its
 * extensions, and keeps them in one static table shared by all callers. ReInit replaces the
 * table's contents with the given set's products in their order, and Clear empties it. The table
 * object itself is never replaced, so anything holding a reference sees every change.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls; 
using torneTec.SessionManagerInterfaces;
using System.Windows;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    public class ProductViewModel
    {
        private torneTec.SessionManagerInterfaces.IProduct product;

        private ProductViewModel(torneTec.SessionManagerInterfaces.IProduct product)
        {
            Extensions = new ObservableCollection<ExtensionViewModel>();
            this.product = product;
            // A product with a null extension list keeps the empty collection, so HasExtensions
            // and ShowExtensions never read null.
            if (product.ProductExtensions != null)
            {
                foreach (var extension in product.ProductExtensions)
                {
                    ExtensionViewModel pExt = new ExtensionViewModel(this, extension);
                    Extensions.Add(pExt);
                }
            }
        }

        public static ObservableCollection<ProductViewModel> Table
        {
            get
            {
                return table;
            }
        }

        public static void ReInit(InstallationSetInfo instSet)
        {
            // Cleared first, so products from an earlier set never mix with the new ones.
            table.Clear();
            foreach (var product in instSet.Products)
            {
                table.Add(new ProductViewModel(product));
            }
        }

        public static void Clear()
        {
            table.Clear();
        }


        public static bool IsEmpty
        {
            get
            {
                return table.Count == 0;
            }
        }


        public String DisplayName
        {
            get
            {
                return product.DisplayName;
            }
        }
        public String Version
        {
            get
            {
                return product.Version;
            }
        }
        public ObservableCollection<ExtensionViewModel> Extensions { get; private set; }

        public bool HasExtensions
        {
            get
            {
                return (Extensions.Count != 0);
            }
        
        }


       
        /// <summary>
        /// Collapsed rather than Hidden when there are no extensions, so the area takes no layout
        /// space.
        /// </summary>
        public System.Windows.Visibility ShowExtensions
        {
            get
            {              
                return Extensions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // Data model for the DataGrid.
        static ObservableCollection<ProductViewModel> table = new ObservableCollection<ProductViewModel>();
     
    }
}
