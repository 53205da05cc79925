/*
 * Edits the list of characters, each a name keyed by a Guid, together with the voice name stored
 * for each character under the same Guid. The add and rename panels share one validation flag and
 * message, so each panel validates its own text box again when it opens, when its text changes and
 * before it commits. Selecting a tree item sets SelectedCharacter and then CharacterVoice, and
 * setting CharacterVoice writes back into CharacterVoices under that Guid. Characters must be
 * assigned before any non-empty name is validated, because the uniqueness check reads it. Save
 * only closes the dialog with a true result after the controller's check passes.
 */
using LORVIVIO.Base.Collections;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Voices;
using LORVIVIO.SourceControl.Perforce;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for CharacterDialog.xaml
    /// </summary>
    public partial class CharacterDialog : Window, INotifyPropertyChanged
    {
        # region Events
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            // The handler is copied to a local so that a subscriber removed between the null check
            // and the call cannot leave the invoked delegate null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        # endregion // Events

        # region Private Members
        private ObservableDictionary<Guid, String> m_characters;
        private ObservableDictionary<Guid, String> m_characterVoices;
        private String m_selectedVoice;
        private VoiceRepository m_installedVoices;
        /// <summary>
        /// Guid.Empty means that no character is selected, and AreCharactersSelected tests for
        /// exactly that value.
        /// </summary>
        private Guid m_selectedCharacter;
        # endregion  // Private Member

        # region Public Properties
        public ObservableDictionary<Guid, String> Characters
        {
            get { return m_characters; }
            set 
            { 
                m_characters = value;
                OnPropertyChanged("Characters");
            }
        }
        public ObservableDictionary<Guid, String> CharacterVoices
        {
            get { return m_characterVoices; }
            set 
            { 
                m_characterVoices = value;
                OnPropertyChanged("CharacterVoices");
            }
        }
        /// <summary>
        /// The setter also stores the value in CharacterVoices under SelectedCharacter, so
        /// SelectedCharacter has to be set first, as the tree selection handler does.
        /// </summary>
        public String CharacterVoice
        {
            get { return m_selectedVoice; }
            set 
            {
                m_selectedVoice = value;
                OnCharacterVoiceChanged();
                OnPropertyChanged("CharacterVoice");
            }
        }
        public VoiceRepository InstalledVoices
        {
            get { return m_installedVoices; }
            set 
            { 
                m_installedVoices = value;
                OnPropertyChanged("InstalledVoices");
            }
        }

        /// <summary>
        /// These wrappers read and write the dependency properties registered below, so their
        /// changes reach bindings without any PropertyChanged call.
        /// </summary>
        public bool AddExpanded
        {
            get { return (bool)GetValue(IsAddExpanded); }
            set { SetValue(IsAddExpanded, value); }
        }
        public bool RenameExpanded
        {
            get { return (bool)GetValue(IsRenameExpanded); }
            set { SetValue(IsRenameExpanded, value); }
        }
        public bool CharacterNameValid
        {
            get { return (bool)GetValue(IsCharacterNameValid); }
            set { SetValue(IsCharacterNameValid, value); }
        }
        public String ValidationMessage
        {
            get { return (String)GetValue(ValidationMessageProperty); }
            set { SetValue(ValidationMessageProperty, value); }
        }

        public bool AreCharactersSelected
        {
            get
            {
                return m_selectedCharacter != Guid.Empty;
            }
        }

        public Guid SelectedCharacter
        {
            get { return m_selectedCharacter; }
            set 
            {
                m_selectedCharacter = value;
                OnPropertyChanged("SelectedCharacter");
                // AreCharactersSelected is derived from this field, so its change is raised here
                // as well.
                OnPropertyChanged("AreCharactersSelected");
            }
        }
        # endregion

        # region Constructor(s)
        public CharacterDialog()
        {
            // Both boxes are validated while empty, which sets CharacterNameValid to false and
            // stops at the length check before Characters is read, so this works while Characters
            // is still unset.
            InitializeComponent();

            AddExpanded = false;
            RenameExpanded = false;
            CharacterNameValid = false;

            SelectedCharacter = Guid.Empty;
            
            AddTextBox.Text = "";
            this.ValidateNewCharacterName(AddTextBox);

            RenameTextBox.Text = "";
            this.ValidateNewCharacterName(RenameTextBox);
        }
        # endregion // Constructor(s)

        # region Private Attributes
        /// <summary>
        /// Each registered name must match its CLR wrapper property for XAML bindings to resolve.
        /// </summary>
        private static DependencyProperty IsAddExpanded =
            DependencyProperty.Register("AddExpanded", typeof(bool), typeof(CharacterDialog));

        private static DependencyProperty IsRenameExpanded =
            DependencyProperty.Register("RenameExpanded", typeof(bool), typeof(CharacterDialog));

        private static DependencyProperty IsCharacterNameValid =
            DependencyProperty.Register("CharacterNameValid", typeof(bool), typeof(CharacterDialog));

        private static DependencyProperty ValidationMessageProperty =
            DependencyProperty.Register("ValidationMessage", typeof(string), typeof(CharacterDialog));
        # endregion // Private Attributes

        # region Event Handlers
        /// <summary>
        /// Opening or closing the panel clears the box and revalidates it, so the shared flag and
        /// message describe the add box from then on.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddTextBox.Focus();
            AddExpanded = !AddExpanded;
            AddTextBox.Text = "";
            this.ValidateNewCharacterName(AddTextBox);
        }

        /// <summary>
        /// OK is enabled while CharacterNameValid holds, but the rename box may have set it last,
        /// so the add box is validated again: the name is non-empty, matches the pattern and is
        /// not already used.
        /// </summary>
        private void AddConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.ValidateNewCharacterName(AddTextBox);
            if (!CharacterNameValid)
            {
                return;
            }

            // Each new character gets a default voice at once, because the selection handler
            // indexes CharacterVoices by the selected Guid and needs an entry to be there.
            Guid guid = Guid.NewGuid();
            Characters.Add(guid, AddTextBox.Text);
            CharacterVoices.Add(guid, InstalledVoices.DefaultVoiceName);

            // The names are rebuilt in sorted order with SFX moved to the end, but only when an
            // SFX entry exists. For example, Zed, SFX and Amy become Amy, Zed, SFX. Without SFX
            // the insertion order is kept. Keying by name relies on names being unique.
            SortedDictionary<String, Guid> temp = new SortedDictionary<string, Guid>();
            foreach (KeyValuePair<Guid, String> pair in Characters)
            {
                temp.Add(pair.Value, pair.Key);
            }
            if (temp.ContainsKey("SFX"))
            {
                Characters.Clear();
                foreach (KeyValuePair<String,Guid> pair in temp)
                {
                    if (pair.Key != "SFX")
                        Characters.Add(pair.Value, pair.Key);
                }
                Characters.Add(temp["SFX"], "SFX");
            }


            // The panel is closed and the box cleared only after a successful add.
            AddExpanded = !AddExpanded;
            AddTextBox.Text = "";
            this.ValidateNewCharacterName(AddTextBox);
        }

        private void CancelAddButton_Click(object sender, RoutedEventArgs e)
        {
            AddExpanded = !AddExpanded;
            AddTextBox.Text = "";
            this.ValidateNewCharacterName(AddTextBox);
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            RenameTextBox.Focus();
            // The tree is disabled during a rename so the selection, and with it
            // m_selectedCharacter, cannot change before the confirm.
            CharacterTreeView.IsEnabled = false;
            RenameExpanded = !RenameExpanded;
            RenameTextBox.Text = "";
            this.ValidateNewCharacterName(RenameTextBox);
        }

        private void RenameConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The add box may have set the shared CharacterNameValid last, so the rename box is
            // validated again.
            this.ValidateNewCharacterName(RenameTextBox);
            if (!CharacterNameValid)
            {
                return;
            }

            // The name is replaced in place under the same Guid, so the character keeps its voice
            // entry.
            Characters[m_selectedCharacter] = RenameTextBox.Text;

            // Same ordering step as in the add path, so SFX stays last after a rename.
            SortedDictionary<String, Guid> temp = new SortedDictionary<string, Guid>();
            foreach (KeyValuePair<Guid, String> pair in Characters)
            {
                temp.Add(pair.Value, pair.Key);
            }
            if (temp.ContainsKey("SFX"))
            {
                Characters.Clear();
                foreach (KeyValuePair<String, Guid> pair in temp)
                {
                    if (pair.Key != "SFX")
                        Characters.Add(pair.Value, pair.Key);
                }
                Characters.Add(temp["SFX"], "SFX");
            }

            // The tree is enabled again only once the rename succeeds or is cancelled.
            CharacterTreeView.IsEnabled = true;
            RenameExpanded = !RenameExpanded;
            RenameTextBox.Text = "";
            this.ValidateNewCharacterName(RenameTextBox);
        }

        private void CancelRenameButton_Click(object sender, RoutedEventArgs e)
        {
            RenameExpanded = !RenameExpanded;
            RenameTextBox.Text = "";
            this.ValidateNewCharacterName(RenameTextBox);
            CharacterTreeView.IsEnabled = true;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The voice goes first, while m_selectedCharacter still names the removed character.
            this.CharacterVoices.Remove(m_selectedCharacter);
            this.Characters.Remove(m_selectedCharacter);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // On a failed check the dialog stays open. Setting DialogResult to true closes a
            // window shown with ShowDialog.
            if(!App.Controller.ComfirmConfigFileIsValidForSave(true))
            {
                MessageBox.Show("Unable to save configuration file. Please make sure you currently have it checked out of perforce.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            this.DialogResult = true;
        }

        private void RootItem_Selected(object sender, RoutedEventArgs e)
        {
            // The root item is unselected as soon as it gets selected, so the selection handler
            // never treats it as a character.
            this.RootItem.IsSelected = false;
        }

        private void CharacterTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            if (this.CharacterTreeView.SelectedItem != null)
            {
                // Only KeyValuePair items stand for characters. Any other item, or no item at all,
                // clears the selection.
                if (this.CharacterTreeView.SelectedItem
                    is KeyValuePair<Guid, String>)
                {
                    KeyValuePair<Guid, String> character =
                        (KeyValuePair<Guid, String>)this.CharacterTreeView.SelectedItem;
                    // SelectedCharacter is set before CharacterVoice so that the voice write-back
                    // goes to the newly selected key.
                    this.SelectedCharacter = character.Key;
                    this.CharacterVoice = this.CharacterVoices[this.SelectedCharacter];
                }
                else
                {
                    this.SelectedCharacter = Guid.Empty;
                }
            }
            else
            {
                this.SelectedCharacter = Guid.Empty;
            }
        }

        private void OnCharacterVoiceChanged()
        {
            // A null voice is stored as an empty string.
            this.CharacterVoices[this.SelectedCharacter] = CharacterVoice != null ? CharacterVoice : String.Empty;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both text boxes share this handler, and the sender decides which box is validated.
            this.ValidateNewCharacterName(sender as TextBox);
        }
        # endregion // Event Handlers

        # region Private Functions
        /// <summary>
        /// The checks run in order: length, pattern, then uniqueness. The first one that fails sets
        /// the flag to false, sets its message and returns. For example, "Guard_2" passes the
        /// pattern and "Guard 2" fails it on the space. During a rename the selected character's
        /// current name counts as taken.
        /// </summary>
        private void ValidateNewCharacterName(TextBox textbox)
        {
            if (textbox.Text.Length <= 0)
            {
                this.CharacterNameValid = false;
                this.ValidationMessage = "Cannot be zero length.";
                return;
            }
            else
            {
                const String pattern = "^[a-zA-Z0-9_]*$";
                bool valid = System.Text.RegularExpressions.Regex.IsMatch(textbox.Text, pattern);

                if (!valid)
                {
                    this.CharacterNameValid = false;
                    this.ValidationMessage = "Has to only contain alpha-numeric.";
                    return;
                }
                else
                {
                    if (this.Characters.ContainsValue(textbox.Text))
                    {
                        this.CharacterNameValid = false;
                        this.ValidationMessage = "Has to be unique.";
                        return;
                    }
                }
            }

            // The message is cleared only when all three checks pass.
            this.ValidationMessage = "";
            this.CharacterNameValid = true;
        }
        # endregion
    } // CharacterDialog
} // DialogueStar.View namespace
