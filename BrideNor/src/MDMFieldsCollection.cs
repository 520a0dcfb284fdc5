using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Maui.Controls.Internals;

namespace BrideNor
    {
    using FieldList = ObservableCollection <MDMFieldCellData>;

    /// <summary>
    /// MDMFields collection
    /// </summary>
    [Preserve (AllMembers = true)]
    public class MDMFieldsCollection: FieldList
        {
        #region Public methods

        /// <summary>
        /// Refreshs the Collection with new data
        /// </summary>
        /// <param name="currentFields">Dictionary list of the App returned data.</param>
        public void Refresh (Dictionary <string, string> currentFields)
            {
            if (currentFields == null)
                throw new ArgumentNullException ("currentFields");

            Items.Clear ();
            foreach (var entry in currentFields)
                Items.Add (new MDMFieldCellData (entry.Key, entry.Value));
            OnCollectionChanged (new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Reset));
            }
        #endregion
        }
    }
