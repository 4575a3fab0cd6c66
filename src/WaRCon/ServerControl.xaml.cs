/*
 * Hosts the view for one server tab. The constructor builds a ServerViewModel from the given
 * settings, makes it the DataContext and gives it references to the tab and to this control. It
 * then loads the XAML, attaches the settings objects to the two property grids and clears the
 * equipment list. If AutoConnect is set, it starts connecting. The event handlers pass user
 * actions to the view model, and AppendMainLog and AppendRawLog write colored text into two rich
 * text boxes that keep only their newest output.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WaRCon {
    public sealed partial class ServerControl : UserControl {
        private readonly ServerViewModel viewModel;

        private int mainLogLineCount;
        private int rawLogLineCount;
        
        /// <summary>
        /// The DataContext and both back-references are set before InitializeComponent, so the view
        /// model is already in place when the XAML is loaded and its bindings attach.
        /// </summary>
        public ServerControl(TabItem tabItem, AppSettings settings) {
            viewModel = new ServerViewModel(settings);
            this.DataContext = viewModel;
            viewModel.serverTab = tabItem;
            viewModel.view = this;

            this.InitializeComponent();

            // The advanced grid edits the nested ServerSettings object, and the server grid edits
            // the whole AppSettings that contains it.
            advancedSettingsGrid.SelectedObject = settings.ServerSettings;
            serverSettingsGrid.SelectedObject = settings;

            (mainLogBox.Document.Blocks.FirstBlock as Paragraph).Margin = new Thickness(0);
            (rawLogBox.Document.Blocks.FirstBlock as Paragraph).Margin = new Thickness(0);

            viewModel.ClearEquipment();
            // AutoConnect makes the same call the connect button makes, so a connection starts as
            // soon as the tab is built.
            if (settings.AutoConnect) viewModel.ToggleConnectionAsync();
        }
        
        public AppSettings Settings {
            get { return viewModel.Settings; }
        }
        
        #region ------ event handlers ------
        
        private void PlayerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // When no row is selected, SelectedIndex is -1 and the player context menu is hidden.
            playerContextMenu.Visibility = playerGrid.SelectedIndex >= 0 ? Visibility.Visible : Visibility.Hidden;
        }
        
        private void ConnectButton_Click(object sender, RoutedEventArgs e) {
            viewModel.ToggleConnectionAsync();
        }
        
        private void DisconnectButton_Click(object sender, RoutedEventArgs e) {
            viewModel.CancelConnection();
        }
        
        private void HelpButton_Click(object sender, RoutedEventArgs e) {
            HelpWindow hw = new HelpWindow();
            hw.ShowDialog();
        }
        
        private void CommandTextBox_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                // The target is the text content of the selected ComboBoxItem, and the box is
                // cleared only after Execute has been called.
                viewModel.Execute(commandTextBox.Text, (targetComboBox.SelectedItem as ComboBoxItem).Content as string);
                commandTextBox.Text = string.Empty;
            }
        }
        
        public void SaveServerSettings() {
            viewModel.SaveServerSettings();
        }
        
        public void AppendMainLog(string entry, SolidColorBrush color) {
            // An empty range at ContentEnd inserts the entry at the end of the document, and the
            // color is applied only to the inserted text.
            TextRange tr = new TextRange(mainLogBox.Document.ContentEnd, mainLogBox.Document.ContentEnd);
            tr.Text = entry;
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, color);

            // The counter counts calls and is never reduced. Because of the post-increment, calls
            // 1 to 1001 only append. From call 1002 on, when the count before the increment is
            // 1001, every call also removes the first block.
            if (mainLogLineCount++ > 1000)
                mainLogBox.Document.Blocks.Remove(mainLogBox.Document.Blocks.FirstBlock);
        }
        
        public void AppendRawLog(string entry, SolidColorBrush color) {
            TextRange tr = new TextRange(rawLogBox.Document.ContentEnd, rawLogBox.Document.ContentEnd);
            tr.Text = entry;
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, color);

            // The raw log keeps its own counter and follows the same rule as the main log.
            if (rawLogLineCount++ > 1000)
                rawLogBox.Document.Blocks.Remove(rawLogBox.Document.Blocks.FirstBlock);
        }

        private void ContextMenu_Click(object sender, RoutedEventArgs e) {
            ServerViewModel.PlayerEntry pi = playerGrid.SelectedItem as ServerViewModel.PlayerEntry;
            // Each menu item stores its mode as a numeric string in Tag. ExecuteContext runs only
            // when a PlayerEntry row is selected.
            int mode = int.Parse((string) (sender as MenuItem).Tag);

            if (pi != null)
                viewModel.ExecuteContext(pi, mode);
        }
        
        #endregion
    }
}
