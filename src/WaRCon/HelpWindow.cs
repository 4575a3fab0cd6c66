/*
 * Builds a fixed, read-only help text from the loaded commands table and the controller's mode
 * words, and shows it in a scrolling text box.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace WaRCon
{
    /// <summary>
    /// The console's rules and its command words: the commands table's and the match modes'.
    /// </summary>
    public sealed class HelpWindow : Window
    {
        public HelpWindow()
        {
            List<ResourceLoader.MessageTemplate> commands;
            List<KeyValuePair<string, string>> maps;
            // LoadTemplates fills both lists; only the commands are written into the text.
            ResourceLoader.LoadTemplates(StringLookup.Get(-294986157), out commands, out maps);

            StringBuilder text = new StringBuilder();
            text.AppendLine("Text typed in the command box is said to all players.");
            text.AppendLine("!!words sends the words to the server as they are and logs the answer.");
            text.AppendLine("!command runs a command. Admins may use ! commands in the game chat, super admins !! too.");
            text.AppendLine();
            text.AppendLine("Commands, followed by a part of a player's name and a reason:");
            // Each line gives the key typed after ! and, in brackets, the server command that key
            // sends as its first word.
            foreach (ResourceLoader.MessageTemplate cmd in commands)
                text.AppendLine("!" + cmd.Key + "  (" + cmd.Value + ")");
            text.AppendLine();
            text.AppendLine("Match modes (quicklive locks the teams, then starts after the start delay):");
            // Read from ServerController.ModeWords, so the list includes stopmode and follows any
            // word added there.
            foreach (string word in ServerController.ModeWords)
                text.AppendLine("!" + word);

            Title = "WaRCon help";
            Width = 520;
            Height = 400;
            // A read-only TextBox keeps the text selectable, and its scrollbar shows only when the
            // text is longer than the window.
            TextBox box = new TextBox();
            box.Text = text.ToString();
            box.IsReadOnly = true;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Content = box;
        }
    }
}
