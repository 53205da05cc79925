using System.Windows;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml. The data context is ApplicationAttributes.Attributes.
    /// </summary>
    public partial class AboutDialog : Window
    {
        #region Constructor(s)
        public AboutDialog()
        {
            InitializeComponent();
        }
        #endregion // Constructor(s)
    }
}
