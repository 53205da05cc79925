using System.ComponentModel;
using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for Lines.xaml: the grid of the selected conversation's lines.
    /// </summary>
    public partial class Lines : UserControl
    {
        #region Constructor(s)
        public Lines()
        {
            InitializeComponent();
            this.CharacterColumn.ItemsSource = App.Controller.Configurations.Characters;
            // A reload or the character dialog can replace the characters, and the column then
            // takes the new ones.
            App.Controller.Configurations.PropertyChanged += Configurations_PropertyChanged;
            this.DataContext = App.Controller;
            App.Controller.LineUserControl = this;
        }
        #endregion // Constructor(s)

        #region Event Handlers
        private void Configurations_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.CharacterColumn.ItemsSource = App.Controller.Configurations.Characters;
        }
        #endregion // Event Handlers
    }
}
