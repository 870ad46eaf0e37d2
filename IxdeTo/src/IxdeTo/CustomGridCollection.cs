using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.ObjectModel;

namespace IxdeTo
{
    /// <summary>
    /// Lays out one generated control per item in wrapping rows; m_controlCache holds the control
    /// for the item at the same index, or null until it is generated.
    /// </summary>
    public class CustomGridCollection<T> : Scrollable where T : class
    {
        public delegate void MouseEventHandler(object sender, MouseEventArgs e);
        private ObservableCollection<T> m_dataStore = new ObservableCollection<T>();
        /// <summary>
        /// List of graphic controls.
        /// </summary>
        private List<Control> m_controlCache;
        /// <summary>
        /// To inhibit unwanted events for this general control
        /// </summary>
        bool m_inhibitEvents;
        /// <summary>
        /// Highlight items when the mouse hovers over them.
        /// </summary>
        public bool HoverEffect = true;
        public static Color HoverColor = Colors.LightSteelBlue;
        private Size m_spacing = new Size(0, 0);
        /// <summary>
        /// Gets or sets the spacing between the cells
        /// </summary>
        public Size Spacing
        {
            get { return m_spacing; }
            set { m_spacing = value; }
        }

        private int m_columnCount;

        private static readonly Size DefaultItemSize = new Size(20, 20);

        private ObservableCollection<int> m_selectedIndices = new ObservableCollection<int>();

        /// <summary>
        /// Allow ctrl+ / shift+ multi selection
        /// </summary>
        public bool AllowMultiSelection = false;

        private int m_padding;
        /// <summary>
        /// Internal padding of the TableLayout container
        /// </summary>
        public int InternalPadding
        {
            get
            {
                return m_padding;
            }
            set
            {
                m_padding = value;
            }
        }

        public event EventHandler SelectedItemsChanged;
        public event MouseEventHandler ItemClicked;

        public ReadOnlyCollection<T> Items => new ReadOnlyCollection<T>(m_dataStore);

        /// <summary>
        /// Add a new item to the grid.
        /// </summary>
        /// <param name="value">New item to add.</param>
        public void AddItem(T value)
        {
            m_dataStore.Add(value);
            // Keeps the cache the same length as the data store; a null slot makes UpdateLayout
            // generate the control on its next pass, and a length mismatch makes UpdateLayout log
            // an error and leave the layout unbuilt.
            m_controlCache.Add(null); //cache lacks also some controls
            UpdateLayout();
        }

        public void AddItems(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                m_dataStore.Add(item);
                m_controlCache.Add(null); //cache lacks also some controls
            }
            UpdateLayout();
        }

        /// <summary>
        /// Clear all items from the grid, and redraw it.
        /// </summary>
        public void ClearDataStore()
        {
            // Events are inhibited only while the collections are emptied, so OnDataStoreChanged
            // does not run UpdateItems against a half-cleared cache.
            m_inhibitEvents = true;
            m_dataStore.Clear();
            m_selectedIndices.Clear();
            m_controlCache.Clear();
            m_inhibitEvents = false;
            UpdateLayout();
        }

        /// <summary>
        /// Function to create new controls. It takes the data collection and the position of an 
        /// item in its list
        /// </summary>
        public Func<ObservableCollection<T>, int, Control> GenerateControl { get; set; }

        /// <summary>
        /// Action to update existing controls. It takes the control to update, the data collection and the position of an 
        /// item in its list
        /// </summary>
        public Action<Control, ObservableCollection<T>, int> UpdateControl { get; set; }

        /// <summary>
        /// Get the selected item (if any).
        /// </summary>
        public ReadOnlyCollection<T> SelectedItems
        {
            get
            {
                List<T> outList = new List<T>();
                foreach (int selectedIndex in m_selectedIndices)
                {
                    // Indices are not checked here, so an index beyond the data store, for example
                    // one set through SelectedIndices, throws when the selection is read.
                    outList.Add(m_dataStore[selectedIndex]);
                }
                return new ReadOnlyCollection<T>(outList);
            }
        }

        /// <summary>
        /// Selects all items
        /// </summary>
        public void SelectAll()
        {
            m_selectedIndices.Clear();
            for (int i = 0; i < m_dataStore.Count; i++)
                m_selectedIndices.Add(i);
            UpdateVisualSelection();
            SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unselects all items
        /// </summary>
        public void UnselectAll()
        {
            m_selectedIndices.Clear();
            UpdateVisualSelection();
            SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        public HashSet<int> SelectedIndices
        {
            get { return new HashSet<int>(m_selectedIndices); }
            set
            {
                m_selectedIndices.Clear();
                foreach (int index in value)
                {
                    m_selectedIndices.Add(index);
                }
                UpdateVisualSelection();
                SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<int> SelectedIndicesList
        {
            get { return SelectedIndices; }
            set { SelectedIndices = new HashSet<int>(value); }
        }

        /// <summary>
        /// Gets or sets the selected index of the grid.
        /// </summary>
        /// <value>The index of the selected item.</value>
        public int SelectedIndex
        {
            get
            {
                var selectedIndices = new List<int>(m_selectedIndices);
                if (selectedIndices != null && selectedIndices.Count > 0)
                    return new List<int>(m_selectedIndices)[0];
                return -1;
            }
            set
            {
                if (value >= 0 && m_dataStore.Count > 0)
                {
                    // Replacing the collection drops any handlers attached to the old one; the
                    // single-item selection ends up as just the given value, which is not checked
                    // against the item count.
                    m_selectedIndices = new ObservableCollection<int>() { value };
                    m_selectedIndices.Clear();
                    m_selectedIndices.Add(value);
                }
                else
                {
                    m_selectedIndices = new ObservableCollection<int>();
                    m_selectedIndices.Clear();
                }
                UpdateVisualSelection();

                SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the index of an item.
        /// </summary>
        /// <returns>The index of the item, -1 if not found or null.</returns>
        /// <param name="item">Item to search its index of</param>
        public int IndexOf(T item)
        {
            return m_dataStore.IndexOf(item);
        }

        /// <summary>
        /// Constructor, containing all the Events.
        /// </summary>
        /// <param name="items">Items to show in the grid view.</param>
        /// <param name="generator">Generator function for the items.</param>
        /// <param name="updater">Updater function for the items.</param>
        /// 
        public CustomGridCollection(List<T> items, 
            Func<ObservableCollection<T>, int, Control> generator,
            Action<Control, ObservableCollection<T>, int> updater)
        {
            // The constructor copies the list, so later changes to the caller's list do not reach
            // the grid; use AddItem or AddItems instead.
            m_dataStore = new ObservableCollection<T>(items);
            m_controlCache = new List<Control>();
            
            for (int i = 0; i < m_dataStore.Count; i++)
                m_controlCache.Add(null);

            GenerateControl = generator;
            UpdateControl = updater;

            BackgroundColor = Colors.Transparent;
            // Only this collection is observed; AddItems raises UpdateItems once per added item
            // before the final layout.
            m_dataStore.CollectionChanged += OnDataStoreChanged;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            UpdateLayout();
        }

        /// <summary>
        /// Update visual selection (background color and label color of the selected items), considering the list of indices of selected items.
        /// The rest should be updated with standard behaviour
        /// </summary>
        private void UpdateVisualSelection()
        {
            for (int i = 0; i < m_controlCache.Count; i++)
            {
                var cachedControl = m_controlCache[i];
                // Stops at the first control not yet generated, so items after it keep their old
                // colours until the next call.
                if(cachedControl == null)
                    return;

                bool isSelected = m_selectedIndices.Contains(i);

                cachedControl.BackgroundColor = isSelected ? SystemColors.Highlight : Colors.Transparent;

                // Perform a recursive search for the label within this panel
                var label = (cachedControl as Panel)?.FindChild<Label>();
                if (label != null)
                {
                    label.TextColor = isSelected ? SystemColors.HighlightText : SystemColors.ControlText;
                }
                cachedControl.Invalidate();
            }
        }

        /// <summary>
        /// Scrolls the item at the given index into view.
        /// </summary>
        public bool EnsureVisible(int index)
        {
            var ctrl = m_controlCache[index];
            // row below
            if (ctrl.Location.Y > Bounds.Height + ScrollPosition.Y)
            {
                var size = ScrollSize;
                ScrollPosition = new Point(0, ctrl.Location.Y);
                ScrollSize = size;
                UpdateLayout();
                return true;
            }
            return false;
        }

        public void UpdateItems()
        {
            for (int i = 0; i < m_controlCache.Count; i++)
            {
                var cachedControl = m_controlCache[i];
                // A control whose size is still -1,-1 gets a 20x20 default so the width arithmetic
                // in UpdateLayout has a real size.
                if (cachedControl != null && cachedControl.Size == new Size(-1, -1))
                    cachedControl.Size = DefaultItemSize;
                // The updater is also called with a null control for items not yet generated, so
                // it must accept null.
                UpdateControl?.Invoke(cachedControl, m_dataStore, i);   
            }
        }

        private void UpdateLayout(bool clearCache = false)
        {
            //Large performance gains if cache is cleared except when refreshing contents. 
            if (clearCache)
            {
                for (int i = 0; i < m_dataStore.Count; i++)
                    m_controlCache[i] = null;   
            }

            if (m_dataStore.Count != m_controlCache.Count)
            {
                Logger.Error("Custom grid view wrong cache size");
                Rhino.RhinoApp.WriteLine(I18n.Tr("Could not fill in the data grid"));
                return;
            }

            var outerLayout = new TableLayout()
            {
                Spacing = m_spacing,
                Padding = m_padding,
            };

            var row = new List<TableCell>();

            // Available row width excludes padding on both sides; the layout is rebuilt on every
            // resize, so rows wrap to the current width.
            int pendingWidth = Width - 2 * m_padding;
            int tempWidth = pendingWidth;
            
			for (int i = 0; i < m_dataStore.Count; i++)
            {
                var ctrl = m_controlCache[i];
                if (ctrl == null)
                {
                    ctrl = GenerateControl?.Invoke(m_dataStore, i);
                    AttachEventsToItemControl(ctrl);
                    m_controlCache[i] = ctrl;
                }
                else
                {
                    UpdateControl?.Invoke(ctrl, m_dataStore, i);
                }
                    
                row.Add(new TableCell(ctrl));
                // Each cell uses its own width plus one horizontal spacing. With width 300, no
                // padding, spacing 5 and 60-wide tiles: 235, 170, 105, 40, and 40 < 60, so a row
                // holds four tiles.
                pendingWidth -= ctrl.Width + m_spacing.Width;

                //if some items do not fit, compose a new line
                if (pendingWidth < ctrl.Width)
                {
                    // The trailing scaling cell takes the leftover width so the tiles stay packed
                    // to the left.
                    row.Add(new TableCell(null, true));
                    if (outerLayout.Rows.Count == 0)
                        m_columnCount = row.Count;
                    outerLayout.Rows.Add(new TableRow(row));
                    row = new List<TableCell>();
                    pendingWidth = tempWidth;
                }
            }

			//leftovers for the last line
			if (row.Count > 0)
            {
                if (outerLayout.Rows.Count == 0)
                    m_columnCount = row.Count + 1;
                // A single short last row gets a filler only when more than 50 pixels remain;
                // later partial rows share columns with the rows above.
                if (outerLayout.Rows.Count == 0 && pendingWidth > 50) //empty space within a row 
                { 
                    row.Add(new TableCell(null, true));
                } 
                outerLayout.Rows.Add(new TableRow(row));
            }

            // The null row absorbs the remaining height, so rows stay at the top when there are
            // few items.
            outerLayout.Rows.Add(null); //to align to the top when less elements left

            this.Content = outerLayout;
        }

        private void AttachEventsToItemControl(Control ctrl)
        {
            // Hover effect changes the background colour of the item
            if (HoverEffect)
            {
                // The hover colour is restored on leave from the selection state, which overrides
                // any colour set by the updater.
                ctrl.MouseEnter += (sender, e) => (sender as Control).BackgroundColor = HoverColor;
                
                ctrl.MouseLeave += (sender, e) =>
                {
                    var control = sender as Control;
                    int index = m_controlCache.IndexOf(control); 

                    if (index != -1)
                    {
                        bool isSelected = m_selectedIndices.Contains(index);
                        control.BackgroundColor = isSelected ? SystemColors.Highlight : Colors.Transparent;
                    }
                };
            }

            ctrl.MouseUp += OnControlMouseUp;
            
        }

        private void OnControlMouseUp(object sender, MouseEventArgs e)
        {
            // Manage selecting and unselecting the items
            if (sender is Control c)
            {
                int clickedIndex = m_controlCache.IndexOf(c);
                
                // Toggle on the Application key only with no other modifiers, because Modifiers is
                // compared for equality.
                if (AllowMultiSelection && e.Modifiers == Keys.Application) //add to the selection if application (command) key pressed
                {
                    if (m_selectedIndices.Contains(clickedIndex))
                    {
                        m_selectedIndices.Remove(clickedIndex);
                    }
                    else
                    {
                        m_selectedIndices.Add(clickedIndex);
                    }
                }
                else if (AllowMultiSelection && e.Modifiers == Keys.Shift) //range selection
                {
                    if (m_selectedIndices.Count > 0)
                    {
                        List<int> tempList = new List<int>(m_selectedIndices);
                        int maxIndex = tempList.Max();
                        int minIndex = tempList.Min();

                        // Extends from the current extremes to the clicked item; a click inside
                        // the range changes nothing. With selection {3,4} and a click on 7, 5, 6
                        // and 7 are added.
                        if(maxIndex < clickedIndex)
                        {
                            for(int i = maxIndex; i < clickedIndex; i++)
                                m_selectedIndices.Add(i + 1);
                        }
                        else if(clickedIndex < minIndex)
                        {
                            for (int i = clickedIndex; i < minIndex; i++)
                                m_selectedIndices.Add(i);
                        }
                    }

                }
                else
                {
                    /* New item(s) was clicked, so reset the selection and select the new item */
                    m_inhibitEvents = true;
                    m_selectedIndices.Clear();
                    m_inhibitEvents = false;
                    m_selectedIndices.Add(clickedIndex);
                }
                
                SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
                ItemClicked?.Invoke(c, new MouseEventArgs(e.Buttons, e.Modifiers, e.Location));
                
                e.Handled = true;
            }

            // Refresh the whole control
            UpdateItems();
            UpdateVisualSelection();
        }

        /// <summary>
        /// Find an item at location.
        /// </summary>
        /// <returns>The location of found item, -1 if not found.</returns>
        /// <param name="location">Location to look for an item.</param>
        /// <param name="item">Where to put the item.</param>
        /// <param name="ctrl">Where to "draw" the item.</param>
        public int GetItemAtLocation(Point location, out T item, out Control ctrl)
        {
            // adjust for scrolling
            for (int i = 0; i < m_dataStore.Count; i++)
            {
                ctrl = m_controlCache[i];
                // The location is shifted by the scroll offset because control bounds are in the
                // scrolled content's coordinates.
                if (ctrl.Bounds.Contains(location + ScrollPosition))
                {
                    item = m_dataStore[i];
                    return i;
                }
            }
            item = null;
            ctrl = null;
            return -1;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A mouse up on the grid itself clears the selection; item clicks set Handled so the
            // click is meant to stop at the item.
            UnselectAll();
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateLayout();
        }

        private void OnDataStoreChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents) 
                return;
            UpdateItems();
        }

        /// <summary>
        /// Multiselection
        /// </summary>
        public void PerformKeyDown(object sender, KeyEventArgs e, Keys modifiers = Keys.None)
        {
            if (m_dataStore.Count == 0)
                return;

            e.Handled = true;

            List<Keys> dirKeys = new List<Keys> {Keys.Right, Keys.Up, Keys.Left, Keys.Down};
            
            if (e.Key == Keys.A && modifiers == Keys.Control)
            {
                SelectAll();
            }
            else if (dirKeys.Contains(e.Key))
            {
                // With nothing selected, any arrow key selects the first item.
                int newSelected = 0;

                int lastSelected = -1;
                if (m_selectedIndices.Count != 0)
                {
                    // Navigation starts from the most recently added index, not the lowest.
                    lastSelected = m_selectedIndices[m_selectedIndices.Count - 1];
                }
                if (lastSelected != -1)
                {
                    switch (e.Key)
                    {
                        case Keys.Right: //right
                            // Column checks use m_columnCount - 1, so m_columnCount is expected to
                            // be one more than the number of tiles per row.
                            if ((lastSelected + 1) % (m_columnCount - 1) == 0 || (lastSelected == m_dataStore.Count - 1))
                                return;
                            newSelected = lastSelected + 1;
                            break;
                        case Keys.Up: //up
                            if (lastSelected - (m_columnCount - 1) < 0)
                                return;
                            newSelected = lastSelected - m_columnCount + 1;
                            break;
                        case Keys.Left: //left
                            if (lastSelected % (m_columnCount - 1) == 0)
                                return;
                            newSelected = lastSelected - 1;
                            break;
                        case Keys.Down: //down
                            if (lastSelected + (m_columnCount - 1) > m_dataStore.Count - 1)
                                return;
                            newSelected = lastSelected + m_columnCount - 1;
                            break;
                    }
                }

                m_inhibitEvents = true;
                m_selectedIndices.Clear();
                m_inhibitEvents = false;
                m_selectedIndices.Add(newSelected);

                Control selectedPanel = m_controlCache[newSelected];
                
                // Scrolls just far enough to show the whole tile: down so its bottom edge is at
                // the view bottom, or up to its top edge.
                if (selectedPanel.Location.Y + selectedPanel.Size.Height - ScrollPosition.Y > Bounds.Height)
                {
                    ScrollPosition = new Point(0, selectedPanel.Location.Y + selectedPanel.Size.Height - Bounds.Height);
                }
                else if (ScrollPosition.Y > selectedPanel.Location.Y)
                {
                    ScrollPosition = new Point(0, selectedPanel.Location.Y);
                }
                SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
            }

            UpdateVisualSelection();

        }

    }
}
