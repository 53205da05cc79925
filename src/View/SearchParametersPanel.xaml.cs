/*
 * A WPF user control that edits one search parameter: an attribute, a field, an option, and either
 * free text or numeric text. All five dependency properties share the static Validate callback, so
 * any change to one of them recomputes IsValid and raises ValidationChanged. Clicks on the Add and
 * Delete buttons are passed on as AddPressed and DeletePressed events, with the panel as sender,
 * for a listener to handle. Typing a wildcard into the search text box switches the option combo
 * to "Is equal to" unless an equality option is already selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DialogueStar.Dialogs;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for SearchParametersPanel.xaml
    /// </summary>
    public partial class SearchParametersPanel : UserControl
    {
        #region Properties

        // Dependancy property identifiers
        public static DependencyProperty SelectedSearchAttributeProperty =
            DependencyProperty.Register(
                "SelectedSearchAttribute",
                typeof(SearchAttribute),
                typeof(SearchParametersPanel),
                new PropertyMetadata(Validate));

        public static DependencyProperty SearchFieldProperty =
            DependencyProperty.Register(
                "SearchField",
                typeof(String),
                typeof(SearchParametersPanel),
                new PropertyMetadata(Validate));

        public static DependencyProperty SearchOptionProperty =
            DependencyProperty.Register(
                "SearchOption",
                typeof(String),
                typeof(SearchParametersPanel),
                new PropertyMetadata(Validate));

        public static DependencyProperty SearchTextProperty =
            DependencyProperty.Register(
                "SearchText",
                typeof(String),
                typeof(SearchParametersPanel),
                new PropertyMetadata(Validate));

        /// <summary>
        /// Validate checks this value instead of SearchText when the selected attribute's
        /// SearchType is NumberField.
        /// </summary>
        public static DependencyProperty NumericSearchTextProperty =
            DependencyProperty.Register(
                "NumericSearchText",
                typeof(String),
                typeof(SearchParametersPanel),
                new PropertyMetadata(Validate));

        public event EventHandler AddPressed;

        public event EventHandler DeletePressed;

        /// <summary>
        /// Raised after every change to any of the five properties, whether or not IsValid actually
        /// changed value.
        /// </summary>
        public event EventHandler ValidationChanged;

        /// <summary>
        /// The currently selected search attribute (inc. available search options and related fields)
        /// </summary>
        public SearchAttribute SelectedSearchAttribute
        {
            get { return (SearchAttribute)GetValue(SelectedSearchAttributeProperty); }
            set { SetValue(SelectedSearchAttributeProperty, value); }
        }

        /// <summary>
        /// The name of the corresponding SearchParameter
        /// </summary>
        public String SearchField
        {
            get { return (String)GetValue(SearchFieldProperty); }
            set { SetValue(SearchFieldProperty, value); }
        }

        /// <summary>
        /// The name of the corresponding SearchOption
        /// </summary>
        public String SearchOption
        {
            get { return (String)GetValue(SearchOptionProperty); }
            set { SetValue(SearchOptionProperty, value); }
        }

        /// <summary>
        /// The string to search for
        /// </summary>
        public String SearchText
        {
            get { return (String)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        /// <summary>
        /// The numeric string to search for
        /// </summary>
        public String NumericSearchText
        {
            get { return (String)GetValue(NumericSearchTextProperty); }
            set { SetValue(NumericSearchTextProperty, value); }
        }

        /// <summary>
        /// Backing field for IsValid. Only Validate recomputes it, so a value set from outside
        /// holds until the next property change.
        /// </summary>
        private bool m_isValid;
        public bool IsValid
        {
            get { return m_isValid; }
            set { m_isValid = value; }
        }

        #endregion

        #region Constructors

        public SearchParametersPanel()
        { 
            InitializeComponent();
            // The panel starts invalid because Validate runs only on a property change, and no
            // property has changed yet.
            m_isValid = false;
        }

        #endregion

        #region Functions

        /// <summary>
        /// The sender is the panel whose property changed, since each property is registered with
        /// this type as owner. The checks run in a fixed order, and the first failing one clears
        /// IsValid, raises ValidationChanged and returns. For example, with a NumberField
        /// attribute, a field and an option set, an empty SearchText and a NumericSearchText of
        /// "5", every check passes and the panel is valid.
        /// </summary>
        public static void Validate(object sender, DependencyPropertyChangedEventArgs e)
        {
            SearchParametersPanel panel = sender as SearchParametersPanel;

            // Assume the panel is valid; each check below can clear this.
            panel.IsValid = true;
            if (panel.SelectedSearchAttribute == null)
            {
                panel.IsValid = false;
                if (panel.ValidationChanged != null)
                    panel.ValidationChanged(panel, new EventArgs());
                return;
            }
            if (String.IsNullOrEmpty(panel.SearchField))
            {
                panel.IsValid = false;
                if (panel.ValidationChanged != null)
                    panel.ValidationChanged(panel, new EventArgs());
                return;
            }
            if (String.IsNullOrEmpty(panel.SearchOption))
            {
                panel.IsValid = false;
                if (panel.ValidationChanged != null)
                    panel.ValidationChanged(panel, new EventArgs());
                return;
            }
            // Free text is required only for attributes that are not NumberField.
            if (String.IsNullOrEmpty(panel.SearchText)
                && panel.SelectedSearchAttribute.SearchType != LORVIVIO.Model.Dialogue.Search.SearchType.NumberField)
            {
                panel.IsValid = false;
                if (panel.ValidationChanged != null)
                    panel.ValidationChanged(panel, new EventArgs());
                return;
            }
            // Numeric text is required only for NumberField attributes, so exactly one of the two
            // text checks applies.
            if (String.IsNullOrEmpty(panel.NumericSearchText)
                && panel.SelectedSearchAttribute.SearchType == LORVIVIO.Model.Dialogue.Search.SearchType.NumberField)
            {
                panel.IsValid = false;
                if (panel.ValidationChanged != null)
                    panel.ValidationChanged(panel, new EventArgs());
                return;
            }
            // Reached only when every check passes. The event is still raised so that listeners
            // see the change back to valid.
            if (panel.ValidationChanged != null)
                panel.ValidationChanged(panel, new EventArgs());
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Passes the click on with the panel as sender, so a listener can tell which row was
        /// pressed.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (AddPressed != null)
                AddPressed(this, new EventArgs());
        }

        /// <summary>
        /// Passes the click on with the panel as sender, for a listener to remove this row.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (DeletePressed != null)
                DeletePressed(this, new EventArgs());
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A '*' or '?' anywhere in the text counts as a wildcard.
            if (SearchTextBox.Text.Contains('*') || SearchTextBox.Text.Contains('?'))
            {
                // switch to partial search
                if (SearchOptionCombo.SelectedValue as String != "Is equal to"
                    && SearchOptionCombo.SelectedValue as String != "Is not equal to")
                {
                    // Sets SelectedItem rather than SelectedValue. For example, typing "ab*" while
                    // a non-equality option is chosen switches the combo to "Is equal to", while
                    // "Is not equal to" is left unchanged.
                    SearchOptionCombo.SelectedItem = "Is equal to";
                }
            }
        }

        #endregion
    }
} // DialogueStar.View
