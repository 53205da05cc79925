using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for MissingCharacterDialog.xaml
    /// </summary>
    public partial class MissingCharacterDialog : Window
    {
        /// <summary>
        /// The character name that is missing from the config, associated
        /// with the mission file selected
        /// </summary>
        public string MissingCharacterName
        {
            get;
            private set;
        }

        #region Constructor

        public MissingCharacterDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set before the window is shown, so the RelativeSource binding reads it on load.
        /// </summary>
        public MissingCharacterDialog(string characterName)
        {
            InitializeComponent();
            MissingCharacterName = characterName;
        }
        #endregion

        #region Event Handlers

        private void LeaveClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog: false means Leave, true
            // means Add.
            this.DialogResult = false;
        }

        private void AddClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        #endregion
    }
}
