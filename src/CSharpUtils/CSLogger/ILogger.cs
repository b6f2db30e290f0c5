/*
 * Declares the logger contract, with one call that names the log file and its folder and five
 * level methods that each take the message text.
 */
using System.Runtime.CompilerServices;

namespace CSharpUtils.CSLogger
{
    /// <summary>
    /// The logging calls that the custom actions and helpers make through a logger handle.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// When a caller leaves out append, it is passed as true.
        /// </summary>
        void SetFileName(string Filename, string logFleDirectoryPath, bool append = true);
        /// <summary>
        /// The compiler fills methodName and LineNumber from the calling site, so callers such as
        /// AdminUtils pass only the text.
        /// </summary>
        void Trace(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Debug(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Info(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Error(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Fatal(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
    }
}
