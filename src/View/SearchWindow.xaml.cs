/*
 * Builds a search form from stacked criteria panels, runs each panel's search through
 * App.Controller over the chosen range, and lists the results. The constructor fills the range
 * box, defaults it to Current and inserts the first panel. Each panel's add, delete and validation
 * events come back here, and every change to the set of panels recomputes whether Find is enabled.
 * Each panel's results are appended in panel order, with no intersection or removal of duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using LORVIVIO.Model.Dialogue.Search;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for SearchWindow.xaml: a row of criteria per panel, searched in the chosen
    /// range, every row's results listed together.
    /// </summary>
    public partial class SearchWindow : Window
    {
        #region Constructor(s)
        public SearchWindow()
        {
            InitializeComponent();
            this.DataContext = App.Controller;
            this.RangeBox.ItemsSource = Enum.GetValues(typeof(SearchRanges));
            this.RangeBox.SelectedItem = SearchRanges.Current;
            // The window opens with one panel, and AddPanel sets Find's starting state from that
            // panel's validity.
            AddPanel(0);
        }
        #endregion // Constructor(s)

        #region Private Methods
        private void AddPanel(int index)
        {
            SearchParametersPanel panel = new SearchParametersPanel();
            panel.AddPressed += Panel_AddPressed;
            panel.DeletePressed += Panel_DeletePressed;
            panel.ValidationChanged += Panel_ValidationChanged;
            this.ParameterPanels.Children.Insert(index, panel);
            // A newly added panel may not be valid yet, so Find is rechecked after each insert.
            UpdateFindButton();
        }

        private IEnumerable<SearchParametersPanel> Panels
        {
            get { return this.ParameterPanels.Children.OfType<SearchParametersPanel>(); }
        }

        private void UpdateFindButton()
        {
            // Find stays enabled only while every panel reports valid.
            this.FindButton.IsEnabled = Panels.All(panel => panel.IsValid);
        }
        #endregion // Private Methods

        #region Event Handlers
        private void Panel_AddPressed(object sender, EventArgs e)
        {
            // Inserting after the pressing panel places the new row directly below it; for
            // example, pressing add on the panel at index 1 inserts at index 2.
            AddPanel(this.ParameterPanels.Children.IndexOf((UIElement)sender) + 1);
        }

        /// <summary>
        /// One row always stays.
        /// </summary>
        private void Panel_DeletePressed(object sender, EventArgs e)
        {
            if (this.ParameterPanels.Children.Count > 1)
            {
                this.ParameterPanels.Children.Remove((UIElement)sender);
                UpdateFindButton();
            }
        }

        private void Panel_ValidationChanged(object sender, EventArgs e)
        {
            UpdateFindButton();
        }

        private void FindButton_Click(object sender, RoutedEventArgs e)
        {
            SearchRanges range = (SearchRanges)this.RangeBox.SelectedItem;
            // With the Current range and no selected dialogue, the method returns without touching
            // ResultsList, so the earlier results stay listed.
            if (range == SearchRanges.Current && App.Controller.SelectedDialogue == null)
            {
                return;
            }
            // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
            SearchOptions options = this.MatchCaseBox.IsChecked == true ? SearchOptions.MatchCase : SearchOptions.None;
            List<SearchResult> results = new List<SearchResult>();
            foreach (SearchParametersPanel panel in Panels)
            {
                SearchType searchType = panel.SelectedSearchAttribute.SearchType;
                // Number fields search with the panel's numeric text, and every other field type
                // uses its plain text.
                results.AddRange(App.Controller.FindAll(range, panel.SearchField, searchType, SearchComparison.Names[panel.SearchOption], options,
                    searchType == SearchType.NumberField ? panel.NumericSearchText : panel.SearchText));
            }
            this.ResultsList.ItemsSource = results;
        }
        #endregion // Event Handlers
    }
}
