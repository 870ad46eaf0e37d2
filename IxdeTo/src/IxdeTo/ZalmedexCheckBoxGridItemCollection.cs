/*
 * An observable list of checkable rows that keeps a reference to its grid. The grid installs it as
 * its DataStore, so items added to it appear in the view.
 */
using Eto.Forms;
using System.ComponentModel;

namespace IxdeTo
{
    public class ZalmedexCheckBoxGridItemCollection<T> : System.Collections.ObjectModel.ObservableCollection<T> where T : class, ICheckable, INotifyPropertyChanged
    {
        private ZalmedexCheckBoxGrid<T> m_grid;

        /// <summary>
        /// Bool is the new status for all items
        /// </summary>
        /// <param name="checkStatus"></param>
        public delegate void AllCheckedToggleEventHandler(object sender, bool checkStatus);
        public event AllCheckedToggleEventHandler AllCheckedToggle;

        public ZalmedexCheckBoxGridItemCollection(ZalmedexCheckBoxGrid<T> zalmedexCheckBoxGrid)
        {
            m_grid = zalmedexCheckBoxGrid;
        }
    }
}
