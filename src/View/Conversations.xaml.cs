using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for Conversations.xaml: the grid of the selected mission's conversations.
    /// </summary>
    public partial class Conversations : UserControl
    {
        #region Constructor(s)
        public Conversations()
        {
            InitializeComponent();
            // The model names come from the enum file the controller read at start.
            this.ModelNameColumn.ItemsSource = App.Controller.ModelStringNames;
            this.DataContext = App.Controller;
            App.Controller.ConversationUserControl = this;
        }
        #endregion // Constructor(s)
    }
}
