using System;
using System.Windows;
using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for TabContents.xaml
    /// </summary>
    public partial class TabContents : UserControl
    {
        //implement a variable to hold height of each row of your grid in xaml
        private GridLength[] rowHeight;

        /// <summary>
        /// Row heights are read after InitializeComponent. Both expanders are then run through the
        /// handler so their starting state is applied.
        /// </summary>
        public TabContents()
        {
            this.InitializeComponent();

            // create an array to store heights of each row of your grid
            rowHeight = new GridLength[this.MainGrid.RowDefinitions.Count];

            // read the height of each row before Expander toggle into your variable
            for (int i = 0; i < this.MainGrid.RowDefinitions.Count; i++)
                this.rowHeight[i] = this.MainGrid.RowDefinitions[i].Height;
            ExpandedOrCollapsed(this.ConversationExpander);
            ExpandedOrCollapsed(this.LineExpander);
        }

        //make a handler to change the height of the row with respect to the expander state
        private void ExpandedOrCollapsed(Object sender, RoutedEventArgs e)
        {
            ExpandedOrCollapsed(sender as Expander);
        }

        //restore the height of the row to your variable on expand
        private void ExpandedOrCollapsed(Expander expander)
        {
            // Expanded fires inside InitializeComponent when the XAML sets IsExpanded to True,
            // before rowHeight exists.
            if (this.rowHeight == null)
                return;

            // The row index is used for both MainGrid and rowHeight, so each expander must sit
            // directly in MainGrid.
            int row = Grid.GetRow(expander);
            RowDefinition rd = this.MainGrid.RowDefinitions[row];

            if (expander.IsExpanded)
            {
                //restore the height of the row to your variable on expand
                rd.Height = rowHeight[row];
            }
            else
            {
                // just known the the height of the row before you change it.
                rowHeight[row] = rd.Height;

                // set the height of the row to auto
                // because this row doesn't use star height mode
                rd.Height = GridLength.Auto;
            }

            // Hide or show the splitter
            this.Splitter.Visibility = (this.ConversationExpander.IsExpanded && this.LineExpander.IsExpanded ? Visibility.Visible : Visibility.Collapsed);
        }
    }
}
