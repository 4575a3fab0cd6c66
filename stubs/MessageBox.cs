// Stand-in for WPF's System.Windows.MessageBox, compiled into the tests only because Mono has no
// WPF: it shows nothing and records each text it is given.
using System.Collections.Generic;

namespace System.Windows
{
    public static class MessageBox
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Show(string messageBoxText)
        {
            Shown.Add(messageBoxText);
        }
    }
}
