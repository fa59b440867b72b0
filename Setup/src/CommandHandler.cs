/*
 * Defines six routed UI commands for the installer's page actions, each with a localized name and
 * one keyboard gesture. The static constructor creates them once, and read-only static properties
 * expose them for command bindings.
 */
#define CODE_ANALYSIS

namespace Installer
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Input;

    public static class CommandHandler
    {
        private static RoutedUICommand _BackPage;
        private static RoutedUICommand _NextPage;
        private static RoutedUICommand _Cancel;
        private static RoutedUICommand _Help;
        private static RoutedUICommand _Log;
        private static RoutedUICommand _Enter;

        /// <summary>
        /// SuppressMessage is conditional on the CODE_ANALYSIS symbol, so the #define at the top
        /// keeps this attribute in the build. It silences the rule about assigning static fields
        /// inside a static constructor.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static CommandHandler()
        {
            //define the command
            InputGestureCollection backPageInputs = new InputGestureCollection();
            // The third KeyGesture argument is the display string that WPF shows for the gesture.
            backPageInputs.Add(new KeyGesture(Key.B, ModifierKeys.Alt, "Alt+B"));
            // The resource string serves as both the command's Text and its Name, and
            // CommandHandler is registered as the owner type.
            _BackPage = new RoutedUICommand(InstResources.ResourceStrings.BackPage, InstResources.ResourceStrings.BackPage, typeof(CommandHandler), backPageInputs);

            //define the command
            InputGestureCollection nextPageInputs = new InputGestureCollection();
            nextPageInputs.Add(new KeyGesture(Key.N, ModifierKeys.Alt, "Alt+N"));
            _NextPage = new RoutedUICommand(InstResources.ResourceStrings.NextPage, InstResources.ResourceStrings.NextPage, typeof(CommandHandler), nextPageInputs);

            //define the command
            InputGestureCollection cancelInputs = new InputGestureCollection();
            cancelInputs.Add(new KeyGesture(Key.C, ModifierKeys.Alt, "Alt+C"));
            _Cancel = new RoutedUICommand(InstResources.ResourceStrings.Cancel, InstResources.ResourceStrings.Cancel, typeof(CommandHandler), cancelInputs);

            //define the command
            InputGestureCollection helpInputs = new InputGestureCollection();
            helpInputs.Add(new KeyGesture(Key.H, ModifierKeys.Alt, "Alt+H"));
            _Help = new RoutedUICommand(InstResources.ResourceStrings.Help, InstResources.ResourceStrings.Help, typeof(CommandHandler), helpInputs);

            //define the command
            InputGestureCollection logInputs = new InputGestureCollection();
            logInputs.Add(new KeyGesture(Key.L, ModifierKeys.Alt, "Alt+L"));
            _Log = new RoutedUICommand(InstResources.ResourceStrings.Log, InstResources.ResourceStrings.Log, typeof(CommandHandler), logInputs);

            //define the command
            InputGestureCollection enterInputs = new InputGestureCollection();
            //We will use the Enter Key without any modifier
            enterInputs.Add(new KeyGesture(Key.Enter));
            _Enter = new RoutedUICommand(InstResources.ResourceStrings.Enter, InstResources.ResourceStrings.Enter, typeof(CommandHandler), enterInputs);
        }

        /// <summary>
        /// Each getter returns the same instance every time, so every binding and control that
        /// refers to CommandHandler.BackPage shares one command.
        /// </summary>
        public static RoutedUICommand BackPage
        {
            get
            {
                return _BackPage;
            }
        }

        public static RoutedUICommand NextPage
        {
            get
            {
                return _NextPage;
            }
        }

        public static RoutedUICommand Cancel
        {
            get
            {
                return _Cancel;
            }
        }

        public static RoutedUICommand Help
        {
            get
            {
                return _Help;
            }
        }

        public static RoutedUICommand Log
        {
            get
            {
                return _Log;
            }
        }

        /// <summary>
        /// No property has a setter, so the commands cannot be replaced after the static
        /// constructor has run.
        /// </summary>
        public static RoutedUICommand Enter
        {
            get
            {
                return _Enter;
            }
        }
    }
}
