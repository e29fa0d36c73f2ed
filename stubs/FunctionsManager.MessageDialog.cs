// Stand-in for the host's functions manager dialogs (DD.FM, DD.FM.Architecture): the message dialog box,
// printed to the console with its title and text and answered with its default button.
using System;
using System.Collections.Generic;

namespace DD.FM
{
    /// <summary>Icon of a message dialog box.</summary>
    public enum MsgIco
    {
        NoIco,
        Info,
        ICO_INFORMATION = Info,
        Warning,
    }

    /// <summary>Style of a message dialog box.</summary>
    public enum MsgStyle
    {
        OK,
        TYPE_OK = OK,
        Warning,
        LeftAlign,
    }

    /// <summary>Buttons of a message dialog box; the first named one is its default.</summary>
    public enum MsgBt
    {
        Default,
        OK,
        Ok = OK,
        BT_OK = OK,
    }

    /// <summary>How a message dialog box looks: icon, style, buttons and title.</summary>
    public partial class MsgConf
    {
        public MsgConf(MsgIco icon, MsgStyle style, MsgBt buttons, string title)
        {
            Icon = icon;
            Buttons = buttons;
            Title = title;
        }

        public MsgIco Icon { get; private set; }
        public MsgBt Buttons { get; private set; }
        public string Title { get; private set; }
    }
}

namespace DD.FM.Architecture
{
    using DD.FM;

    /// <summary>The host's user functions: its dialog boxes.</summary>
    public partial interface IFunctionsProvider
    {
        MsgBt DisplayMessageDialogBox(MsgConf configuration, List<string> lines);
    }

    public partial class FunctionsManagerBrick : IFunctionsProvider
    {
        /// <summary>Prints the title and the lines, and answers as a user pressing the default button.</summary>
        public MsgBt DisplayMessageDialogBox(MsgConf configuration, List<string> lines)
        {
            Console.WriteLine("[" + configuration.Icon + "] " + configuration.Title);
            foreach (string line in lines)
            {
                Console.WriteLine(line);
            }
            return configuration.Buttons;
        }
    }
}
