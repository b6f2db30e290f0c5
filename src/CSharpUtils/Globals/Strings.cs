/*
 * Holds the user-facing message texts of an installer as numbered constants: prompts, a success
 * notice, progress steps and failure explanations. The class is internal to this assembly, and the
 * numbers only identify each text; they carry no order of importance.
 */
using System.Linq;

namespace CSharpUtils.Globals
{
    class Strings
    {
        /// <summary>
        /// STR1 and STR11 are yes/no questions, so whatever shows them must offer both answers.
        /// </summary>
        public static readonly string STR1 = "Are you sure you want to close the application?";
        public static readonly string STR2 = "Customer Plugin installed successfully.";
        public static readonly string STR3 = "Another installation process is currently active. Please close the application and try again.";
        /// <summary>
        /// STR4 to STR9 read as successive progress steps, ending with the finalizing message.
        /// </summary>
        public static readonly string STR4 = "Fetching environmental details...";
        public static readonly string STR5 = "Initializing app configurations...";
        public static readonly string STR6 = "Downloading necessary components...";
        public static readonly string STR7 = "Updating registry and creating desktop shortcut...";
        public static readonly string STR8 = "Creating scheduler task...";
        public static readonly string STR9 = "Finalizing setup...";
        /// <summary>
        /// STR3, STR10, STR12, STR13 and STR14 explain why installation stops; STR12 embeds escaped
        /// quotes around the file name.
        /// </summary>
        public static readonly string STR10 = "Cannot proceed with installation as it was previously installed using a different type of installer. Please uninstall the existing version manually and try again...";
        public static readonly string STR11 = "Another version of Evdeza Assist Customer plugin is already installed on this device. Do you want to override this installation?";
        public static readonly string STR12 = "The installation failed since the \"info.json\" file is missing from the installation directory. Please ensure that the \"info.json\" file is located in the same folder as the MSI installer before retrying the installation.";
        public static readonly string STR13 = "The EXE installer is only compatible with 64-bit operating systems. To install the customer plugin application on a 32-bit operating system, please use the MSI installer instead.";
        public static readonly string STR14 = "Evdeza Assist QuickSupport is already installed on this device. Please uninstall the existing installation before proceeding.";
    }
}
