/*
 * A dialog in which voice names are moved between two lists, SelectedVoices and UnselectedVoices,
 * each shown in its own tree. Both lists are dependency properties holding observable collections,
 * so moves show up in the trees as they happen. The select and unselect buttons move either one
 * voice or the whole list. Export closes with DialogResult true, and the caller can then read
 * SelectedVoices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for VoicesExport.xaml
    /// </summary>
    public partial class VoicesExport : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }



        #region DependencyProperties
        /// <summary>
        /// An ObservableCollection is used so that adding and removing items updates the bound tree
        /// without replacing the property value.
        /// </summary>
        private static DependencyProperty SelectedVoicesProperty =
            DependencyProperty.Register("SelectedVoices", typeof(ObservableCollection<String>), typeof(VoicesExport));


        public ObservableCollection<String> SelectedVoices
        {
            get { return (ObservableCollection<String>)GetValue(SelectedVoicesProperty); }
            set { SetValue(SelectedVoicesProperty, value); }
        }

        private static DependencyProperty UnSelectedVoicesProperty =
            DependencyProperty.Register("UnselectedVoices", typeof(ObservableCollection<String>), typeof(VoicesExport));


        public ObservableCollection<String> UnselectedVoices
        {
            get { return (ObservableCollection<String>)GetValue(UnSelectedVoicesProperty); }
            set { SetValue(UnSelectedVoicesProperty, value); }
        }


        #endregion //DependencyProperties



        public VoicesExport()
        {
            // Set before InitializeComponent, so a collection already exists when the XAML is
            // loaded.
            this.SelectedVoices = new ObservableCollection<string>();
            InitializeComponent();
            
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then
            // returns this value.
            DialogResult = true;
        }

        private void SelectVoice_Click(object sender, RoutedEventArgs e)
        {
            // A TreeViewItem selection, rather than a voice string, moves every unselected voice
            // across.
            if (this.UnselectedVoicesTree.SelectedItem is TreeViewItem)
            {
                // Add them all.
                foreach (String voice in this.UnselectedVoices)
                {
                    this.SelectedVoices.Add(voice);
                }
                // The list is cleared only after the loop, because changing a collection while
                // enumerating it throws InvalidOperationException.
                this.UnselectedVoices.Clear();
            }

            // A voice string moves just that one. Remove takes its first occurrence, and Add
            // appends it: with selected [A], moving C gives [A, C].
            if (this.UnselectedVoicesTree.SelectedItem is String)
            {
                // Add just this one.
                String newRow = (String)this.UnselectedVoicesTree.SelectedItem;
                this.UnselectedVoices.Remove(newRow);
                this.SelectedVoices.Add(newRow);
            }
        }

        private void UnselectVoice_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of SelectVoice_Click, moving voices from the selected tree back to the
            // unselected list.
            if (this.SelectedVoicesTree.SelectedItem is TreeViewItem)
            {
                // Add them all.
                foreach (String voice in this.SelectedVoices)
                {
                    this.UnselectedVoices.Add(voice);
                }
                // Cleared after the loop for the same enumeration reason as in SelectVoice_Click.
                this.SelectedVoices.Clear();
            }

            if (this.SelectedVoicesTree.SelectedItem is String)
            {
                // Add just this one.
                String newRow = (String)this.SelectedVoicesTree.SelectedItem;
                this.SelectedVoices.Remove(newRow);
                // The voice is appended to the end of the unselected list, not returned to its
                // former position.
                this.UnselectedVoices.Add(newRow);
            }
        }
    }
}
