// Stand-in for the DevExpress WPF grid (DevExpress.Xpf.Grid), which is not part of this repository.
// A plain grid built on WPF's DataGrid: columns bind their FieldName, show their Header, follow
// Visible/VisibleIndex/Width/ReadOnly; a grid without columns generates them; focused row and column follow the
// selection; the cell events are raised from the DataGrid's edit events; grouping and sorting go to the
// collection view. Group rows are not rows of their own here: no row handle is a group row. While an edit event is
// raised, the focused column and row are the edited cell's. Best fit, fixed columns and the column chooser do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid.TreeList")]

namespace DevExpress.Data
{
    /// <summary>
    /// DevExpress's ColumnSortOrder also has None and Descending; this stub has only Ascending, so
    /// no code built on it can ask for a descending sort or remove a sort this way.
    /// </summary>
    public enum ColumnSortOrder { Ascending }
}

namespace DevExpress.Utils
{
    /// <summary>
    /// DevExpress's DefaultBoolean also has False and Default; here True is the only value.
    /// </summary>
    public enum DefaultBoolean { True }
}

namespace DevExpress.Xpf.Core
{
    public enum BestFitMode { Smart }
}

namespace DevExpress.Xpf.Grid.TreeList
{
    /// <summary>A node of the tree list: the row it shows.</summary>
    public class TreeListNode
    {
        public object Content { get; internal set; }
    }
}

namespace DevExpress.Xpf.Grid
{
    using DevExpress.Data;
    using DevExpress.Xpf.Grid.TreeList;

    public enum BestFitArea { Header }

    public enum FixedStyle { Left }

    public class RowData
    {
        public object Row { get; internal set; }
    }

    public class CellValueChangedEventArgs : RoutedEventArgs
    {
        public object Value { get; internal set; }
        public object OldValue { get; internal set; }
    }

    public class TreeListCellValueChangedEventArgs : CellValueChangedEventArgs
    {
    }

    public class ShowingEditorEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class TreeListShowingEditorEventArgs : ShowingEditorEventArgs
    {
    }

    public class FocusedRowChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
    public delegate void TreeListCellValueChangedEventHandler(object sender, TreeListCellValueChangedEventArgs e);
    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);
    public delegate void TreeListShowingEditorEventHandler(object sender, TreeListShowingEditorEventArgs e);
    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    /// <summary>
    /// A column: its settings are passed on to the DataGrid column it stands for.
    /// </summary>
    public abstract class ColumnBase
    {
        private bool visible = true;
        private int visibleIndex = -1;
        private double width = double.NaN;
        private bool readOnly;
        private ColumnSortOrder sortOrder;

        internal DataGridColumn GridColumn { get; set; }
        internal DataControlBase Owner { get; set; }

        public string FieldName { get; set; }
        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public bool ShowInColumnChooser { get; set; }
        public int SortIndex { get; set; }
        public DevExpress.Utils.DefaultBoolean AllowBestFit { get; set; }
        public BestFitArea BestFitArea { get; set; }
        public DevExpress.Xpf.Core.BestFitMode BestFitMode { get; set; }
        public FixedStyle Fixed { get; set; }
        public int GroupIndex { get; internal set; } = -1;
        public bool IsGrouped { get { return GroupIndex >= 0; } }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Apply(); }
        }

        public int VisibleIndex
        {
            get { return visibleIndex; }
            set { visibleIndex = value; Apply(); }
        }

        public double Width
        {
            get { return width; }
            set { width = value; Apply(); }
        }

        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; Apply(); }
        }

        public ColumnSortOrder SortOrder
        {
            get { return sortOrder; }
            // The value is stored, but Owner.Sort always sorts ascending by FieldName. In
            // DevExpress the grid sorts in the direction given, and None removes the sort.
            set
            {
                sortOrder = value;
                if (Owner != null)
                {
                    Owner.Sort(FieldName);
                }
            }
        }

        internal void Apply()
        {
            if (GridColumn == null)
            {
                return;
            }
            GridColumn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            GridColumn.IsReadOnly = readOnly;
            if (!double.IsNaN(width))
            {
                GridColumn.Width = new DataGridLength(width);
            }
            if (visibleIndex >= 0 && Owner != null && Owner.Grid.Columns.Contains(GridColumn))
            {
                GridColumn.DisplayIndex = Math.Min(visibleIndex, Owner.Grid.Columns.Count - 1);
            }
        }
    }

    public class GridColumn : ColumnBase
    {
    }

    public class TreeListColumn : ColumnBase
    {
    }

    /// <summary>
    /// The view of a grid: the focused row and column, the edit events.
    /// </summary>
    public abstract class DataViewBase : Freezable
    {
        public static readonly DependencyProperty ShowGroupPanelProperty =
            DependencyProperty.Register("ShowGroupPanel", typeof(bool), typeof(DataViewBase));
        public static readonly DependencyProperty ShowAutoFilterRowProperty =
            DependencyProperty.Register("ShowAutoFilterRow", typeof(bool), typeof(DataViewBase));
        public static readonly DependencyProperty IsColumnChooserVisibleProperty =
            DependencyProperty.Register("IsColumnChooserVisible", typeof(bool), typeof(DataViewBase));

        private ColumnBase focusedColumn;
        private bool raisingEditEvent;
        private ColumnBase editedColumn;
        private object editedRow;

        internal DataControlBase Owner { get; set; }

        public bool ShowGroupPanel
        {
            get { return (bool)GetValue(ShowGroupPanelProperty); }
            set { SetValue(ShowGroupPanelProperty, value); }
        }

        public bool ShowAutoFilterRow
        {
            get { return (bool)GetValue(ShowAutoFilterRowProperty); }
            set { SetValue(ShowAutoFilterRowProperty, value); }
        }

        public bool IsColumnChooserVisible
        {
            get { return (bool)GetValue(IsColumnChooserVisibleProperty); }
            set { SetValue(IsColumnChooserVisibleProperty, value); }
        }

        public bool AllowEditing { get; set; } = true;

        public object FocusedRow
        {
            get
            {
                if (raisingEditEvent)
                {
                    return editedRow;
                }
                return Owner == null ? null : Owner.Grid.SelectedItem;
            }
            set
            {
                if (Owner != null)
                {
                    Owner.Grid.SelectedItem = value;
                }
            }
        }

        public int FocusedRowHandle
        {
            get { return Owner == null ? -1 : Owner.Grid.SelectedIndex; }
        }

        public RowData FocusedRowData
        {
            get { return new RowData { Row = FocusedRow }; }
        }

        /// <summary>The edited cell's column while an edit event is raised, else the column of the last current cell.</summary>
        internal ColumnBase FocusedColumnBase
        {
            get { return raisingEditEvent ? editedColumn : focusedColumn; }
        }

        /// <summary>Keeps the column of the current cell; it stays focused when the focus leaves the grid.</summary>
        internal void KeepFocusedColumn(ColumnBase column)
        {
            if (column != null)
            {
                focusedColumn = column;
            }
        }

        /// <summary>Raises an edit event while the edited cell's column and row are the focused ones.</summary>
        internal void RaiseForCell(ColumnBase column, object row, Action raise)
        {
            editedColumn = column;
            editedRow = row;
            raisingEditEvent = true;
            try
            {
                raise();
            }
            finally
            {
                raisingEditEvent = false;
            }
        }

        internal abstract void RaiseCellValueChanging(object oldValue, object newValue);
        internal abstract void RaiseCellValueChanged(object oldValue, object newValue);
        internal abstract bool RaiseShowingEditor();
        internal virtual void RaiseFocusedRowChanged()
        {
        }
    }

    public class TableView : DataViewBase
    {
        public event CellValueChangedEventHandler CellValueChanging;
        public event CellValueChangedEventHandler CellValueChanged;
        public event ShowingEditorEventHandler ShowingEditor;

        public GridColumn FocusedColumn
        {
            get { return FocusedColumnBase as GridColumn; }
        }

        internal override void RaiseCellValueChanging(object oldValue, object newValue)
        {
            if (CellValueChanging != null)
            {
                CellValueChanging(this, new CellValueChangedEventArgs { OldValue = oldValue, Value = newValue });
            }
        }

        internal override void RaiseCellValueChanged(object oldValue, object newValue)
        {
            if (CellValueChanged != null)
            {
                CellValueChanged(this, new CellValueChangedEventArgs { OldValue = oldValue, Value = newValue });
            }
        }

        internal override bool RaiseShowingEditor()
        {
            var args = new ShowingEditorEventArgs();
            if (ShowingEditor != null)
            {
                ShowingEditor(this, args);
            }
            return !args.Cancel;
        }

        protected override Freezable CreateInstanceCore()
        {
            return new TableView();
        }
    }

    public class TreeListView : DataViewBase
    {
        public event TreeListCellValueChangedEventHandler CellValueChanging;
        public event TreeListCellValueChangedEventHandler CellValueChanged;
        public event TreeListShowingEditorEventHandler ShowingEditor;
        public event FocusedRowChangedEventHandler FocusedRowChanged;

        public string KeyFieldName { get; set; }
        public string ParentFieldName { get; set; }

        public ColumnBase FocusedColumn
        {
            get { return FocusedColumnBase; }
        }

        public TreeListNode FocusedNode
        {
            get { return FocusedRow == null ? null : new TreeListNode { Content = FocusedRow }; }
        }

        /// <summary>Shows the child rows again.</summary>
        public void ExpandAllNodes()
        {
            if (Owner != null)
            {
                Owner.EndEdit();
                Owner.Grid.Items.Filter = null;
            }
        }

        /// <summary>Hides every row whose parent key names another row.</summary>
        public void CollapseAllNodes()
        {
            if (Owner == null || string.IsNullOrEmpty(KeyFieldName) || string.IsNullOrEmpty(ParentFieldName))
            {
                return;
            }
            Owner.EndEdit();
            var keys = new HashSet<object>(Owner.Grid.Items.SourceCollection.Cast<object>().Select(r => DataControlBase.ReadField(r, KeyFieldName)));
            Owner.Grid.Items.Filter = r =>
            {
                object parent = DataControlBase.ReadField(r, ParentFieldName);
                return parent == null || !keys.Contains(parent);
            };
        }

        internal override void RaiseCellValueChanging(object oldValue, object newValue)
        {
            if (CellValueChanging != null)
            {
                CellValueChanging(this, new TreeListCellValueChangedEventArgs { OldValue = oldValue, Value = newValue });
            }
        }

        internal override void RaiseCellValueChanged(object oldValue, object newValue)
        {
            if (CellValueChanged != null)
            {
                CellValueChanged(this, new TreeListCellValueChangedEventArgs { OldValue = oldValue, Value = newValue });
            }
        }

        internal override bool RaiseShowingEditor()
        {
            var args = new TreeListShowingEditorEventArgs();
            if (ShowingEditor != null)
            {
                ShowingEditor(this, args);
            }
            return !args.Cancel;
        }

        internal override void RaiseFocusedRowChanged()
        {
            if (FocusedRowChanged != null)
            {
                FocusedRowChanged(this, new FocusedRowChangedEventArgs());
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new TreeListView();
        }
    }

    /// <summary>
    /// The grid itself: a DataGrid whose columns, sorting and grouping follow the DevExpress members.
    /// </summary>
    public abstract class DataControlBase : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataControlBase),
                new PropertyMetadata(null, (d, e) => ((DataControlBase)d).Grid.ItemsSource = (IEnumerable)e.NewValue));
        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register("View", typeof(DataViewBase), typeof(DataControlBase),
                new PropertyMetadata(null, (d, e) => ((DataControlBase)d).AttachView((DataViewBase)e.NewValue)));

        private object editOldValue;

        protected DataControlBase()
        {
            Grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow
            };
            Grid.Loaded += (s, e) => BuildColumns();
            Grid.BeginningEdit += Grid_BeginningEdit;
            Grid.CellEditEnding += Grid_CellEditEnding;
            Grid.CurrentCellChanged += (s, e) =>
            {
                if (View != null)
                {
                    View.KeepFocusedColumn(ColumnOf(Grid.CurrentColumn));
                }
            };
            Grid.SelectionChanged += (s, e) =>
            {
                if (View != null && e.OriginalSource == Grid)
                {
                    View.RaiseFocusedRowChanged();
                }
            };
            Content = Grid;
        }

        internal DataGrid Grid { get; private set; }

        internal abstract IEnumerable<ColumnBase> AllColumns { get; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataViewBase View
        {
            get { return (DataViewBase)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        public int VisibleRowCount
        {
            get { return Grid.Items.Count; }
        }

        public void RefreshData()
        {
            EndEdit();
            Grid.Items.Refresh();
        }

        public object GetRow(int rowHandle)
        {
            return rowHandle >= 0 && rowHandle < Grid.Items.Count ? Grid.Items[rowHandle] : null;
        }

        /// <summary>
        /// The visible index is returned unchanged as the handle. In DevExpress, handles and
        /// visible indices differ once rows are grouped, and group rows get negative handles.
        /// </summary>
        public int GetRowHandleByVisibleIndex(int visibleIndex)
        {
            return visibleIndex;
        }

        /// <summary>Group headers are not rows here, so no handle is a group row.</summary>
        public bool IsGroupRowHandle(int rowHandle)
        {
            return false;
        }

        /// <summary>
        /// The handle is ignored: every row gets the number of grouped fields. In DevExpress, each
        /// group row gets its own depth and only data rows sit at the deepest level.
        /// </summary>
        public int GetRowLevelByRowHandle(int rowHandle)
        {
            return Grid.Items.GroupDescriptions.Count;
        }

        public void SortBy(string fieldName)
        {
            Sort(fieldName);
        }

        public void ClearSorting()
        {
            EndEdit();
            Grid.Items.SortDescriptions.Clear();
        }

        /// <summary>Sorts the rows ascending by the field, in place of an earlier sort by it.</summary>
        internal void Sort(string fieldName)
        {
            EndEdit();
            var existing = Grid.Items.SortDescriptions.Where(s => s.PropertyName == fieldName).ToList();
            foreach (var sort in existing)
            {
                Grid.Items.SortDescriptions.Remove(sort);
            }
            Grid.Items.SortDescriptions.Add(new SortDescription(fieldName, ListSortDirection.Ascending));
        }

        /// <summary>Commits an open edit: the collection view refuses to change during one.</summary>
        internal void EndEdit()
        {
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private ColumnBase ColumnOf(DataGridColumn gridColumn)
        {
            return gridColumn == null ? null : AllColumns.FirstOrDefault(c => c.GridColumn == gridColumn);
        }

        internal static object ReadField(object row, string fieldName)
        {
            var property = row == null ? null : TypeDescriptor.GetProperties(row)[fieldName];
            return property == null ? null : property.GetValue(row);
        }

        private void AttachView(DataViewBase view)
        {
            if (view == null)
            {
                return;
            }
            view.Owner = this;
            Grid.IsReadOnly = !view.AllowEditing;
        }

        /// <summary>
        /// Creates a DataGrid column for each column: check boxes for bool fields, text for the others.
        /// </summary>
        private void BuildColumns()
        {
            if (View != null)
            {
                Grid.IsReadOnly = !View.AllowEditing;
            }
            List<ColumnBase> columns = AllColumns.ToList();
            if (columns.Count == 0)
            {
                Grid.AutoGenerateColumns = true;
                return;
            }
            if (Grid.Columns.Count > 0)
            {
                return;
            }
            Type rowType = RowType();
            foreach (ColumnBase column in columns)
            {
                column.Owner = this;
                var property = rowType == null ? null : rowType.GetProperty(column.FieldName);
                Type fieldType = property == null ? typeof(string) : property.PropertyType;
                var binding = new Binding(column.FieldName)
                {
                    Mode = property != null && property.GetSetMethod() != null && !column.ReadOnly ? BindingMode.TwoWay : BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                DataGridColumn gridColumn;
                if (fieldType == typeof(bool) || fieldType == typeof(bool?))
                {
                    gridColumn = new DataGridCheckBoxColumn { Binding = binding, IsThreeState = fieldType == typeof(bool?) };
                }
                else
                {
                    gridColumn = new DataGridTextColumn { Binding = binding };
                }
                gridColumn.Header = column.Header ?? column.FieldName;
                gridColumn.HeaderTemplate = column.HeaderTemplate;
                column.GridColumn = gridColumn;
                Grid.Columns.Add(gridColumn);
            }
            foreach (ColumnBase column in columns.OrderBy(c => c.VisibleIndex < 0 ? int.MaxValue : c.VisibleIndex))
            {
                column.Apply();
            }
        }

        private Type RowType()
        {
            if (ItemsSource == null)
            {
                return null;
            }
            Type enumerable = ItemsSource.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }

        private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            ColumnBase column = ColumnOf(e.Column);
            object row = e.Row.Item;
            editOldValue = column == null ? null : ReadField(row, column.FieldName);
            if (View != null)
            {
                bool show = true;
                View.RaiseForCell(column, row, () => show = View.RaiseShowingEditor());
                e.Cancel = !show;
            }
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (View == null || e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }
            object newValue = null;
            if (e.EditingElement is ToggleButton)
            {
                newValue = ((ToggleButton)e.EditingElement).IsChecked;
            }
            else if (e.EditingElement is TextBox)
            {
                newValue = ((TextBox)e.EditingElement).Text;
            }
            object oldValue = editOldValue;
            ColumnBase column = ColumnOf(e.Column);
            object row = e.Row.Item;
            View.RaiseForCell(column, row, () => View.RaiseCellValueChanging(oldValue, newValue));
            Dispatcher.BeginInvoke(new Action(() => View.RaiseForCell(column, row, () => View.RaiseCellValueChanged(oldValue, newValue))),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    public class GridControl : DataControlBase
    {
        public static readonly DependencyProperty GroupsExpandedProperty =
            DependencyProperty.Register("GroupsExpanded", typeof(bool), typeof(GridControl), new PropertyMetadata(true));

        public GridControl()
        {
            Columns = new ObservableCollection<GridColumn>();
            Grid.GroupStyle.Add(CreateGroupStyle());
        }

        public ObservableCollection<GridColumn> Columns { get; set; }

        /// <summary>Whether the group expanders are open.</summary>
        public bool GroupsExpanded
        {
            get { return (bool)GetValue(GroupsExpandedProperty); }
            set { SetValue(GroupsExpandedProperty, value); }
        }

        internal override IEnumerable<ColumnBase> AllColumns
        {
            get { return Columns; }
        }

        /// <summary>
        /// The column argument is ignored and the view's whole filter is removed, including one set
        /// by CollapseAllNodes. DevExpress clears only the given column's filter.
        /// </summary>
        public void ClearColumnFilter(GridColumn column)
        {
            EndEdit();
            Grid.Items.Filter = null;
        }

        /// <summary>Whether the group expanders are open.</summary>
        public bool IsGroupRowExpanded(int rowHandle)
        {
            return GroupsExpanded;
        }

        /// <summary>A row has no child rows: the group headers, which hold the rows, are not rows here.</summary>
        public int GetChildRowCount(int rowHandle)
        {
            return 0;
        }

        /// <summary>As no row has child rows, no child's handle names a row (GetRow answers null).</summary>
        public int GetChildRowHandle(int rowHandle, int childIndex)
        {
            // DevExpress returns the handle of the child at childIndex under a group row. This
            // stub gives -1 for any input.
            return -1;
        }

        public void ClearGrouping()
        {
            EndEdit();
            Grid.Items.GroupDescriptions.Clear();
            foreach (GridColumn column in Columns)
            {
                column.GroupIndex = -1;
            }
        }

        /// <summary>
        /// The sortOrder argument is ignored: Sort always adds an ascending sort by the field.
        /// DevExpress orders the groups in the direction given.
        /// </summary>
        public void GroupBy(GridColumn column, ColumnSortOrder sortOrder)
        {
            EndEdit();
            column.GroupIndex = Grid.Items.GroupDescriptions.Count;
            Grid.Items.GroupDescriptions.Add(new PropertyGroupDescription(column.FieldName));
            Sort(column.FieldName);
        }

        public void ExpandAllGroups()
        {
            // This flips one bound flag that opens or closes every group expander at once.
            // DevExpress expands the group rows themselves, each of which then keeps its own
            // state.
            GroupsExpanded = true;
        }

        public void CollapseAllGroups()
        {
            GroupsExpanded = false;
        }

        /// <summary>A group shows an expander with the group's name over its rows.</summary>
        private static GroupStyle CreateGroupStyle()
        {
            var expander = new FrameworkElementFactory(typeof(Expander));
            expander.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Name"));
            expander.SetBinding(Expander.IsExpandedProperty, new Binding("GroupsExpanded")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(GridControl), 1),
                Mode = BindingMode.OneWay
            });
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var containerStyle = new Style(typeof(GroupItem));
            containerStyle.Setters.Add(new Setter(Control.TemplateProperty,
                new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            return new GroupStyle { ContainerStyle = containerStyle };
        }
    }

    public class TreeListControl : DataControlBase
    {
        public TreeListControl()
        {
            Columns = new ObservableCollection<TreeListColumn>();
        }

        public ObservableCollection<TreeListColumn> Columns { get; set; }

        internal override IEnumerable<ColumnBase> AllColumns
        {
            get { return Columns; }
        }
    }
}
