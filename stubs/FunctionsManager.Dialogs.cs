// Stand-in for the host's dialog boxes shown by the functions manager (DD.FM.Architecture): each
// prints its title or GUI id and its text, and answers as a user pressing the default button.
using System;
using System.Linq;

namespace DD.FM.Architecture
{
    public partial class FunctionsManagerBrick
    {
        /// <summary>Shows a modal dialog box by its GUI id with its arguments.</summary>
        public void DisplayModalDialogBox(string guiId, params object[] arguments)
        {
            Console.WriteLine("[{0}] {1}", guiId, string.Join(" ", arguments.Select(a => Convert.ToString(a))));
        }

        /// <summary>Shows a borderless dialog box (a screen) by its GUI id.</summary>
        public void DisplayComplexDialogBoxNoBorder(string guiId, params object[] arguments)
        {
            DisplayModalDialogBox(guiId, arguments);
        }

        /// <summary>Shows an information box with an OK button.</summary>
        public void DisplayInformationBox(string title, string text)
        {
            Console.WriteLine("[{0}] {1}", title, text);
        }
    }
}
