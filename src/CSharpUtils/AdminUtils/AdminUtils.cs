using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using System;
using System.IO;
using System.Text;

namespace CSharpUtils.AdminUtils
{
    public static class AdminUtils
    {
        /// <summary>
        /// Writes a shell link (.lnk, MS-SHLLINK) in its plainest form: the header, a LinkInfo with
        /// the local base path of the exe in targetDirPath, and targetDirPath as working folder.
        /// The shell's own link objects are COM, so the file is written directly.
        /// </summary>
        public static bool CreateShortcut(string shortcutName, string shortcutDirPath, string targetDirPath, string exeName, bool runAsAdmin, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                string shortcutPath = Path.Combine(shortcutDirPath, shortcutName);
                byte[] targetPath = Encoding.Default.GetBytes(Path.Combine(targetDirPath, exeName) + "\0");
                const int linkInfoHeaderSize = 0x1C, volumeIdSize = 0x11;
                using (var writer = new BinaryWriter(File.Create(shortcutPath)))
                {
                    // ShellLinkHeader: flags HasLinkInfo | HasWorkingDir | IsUnicode, RunAsUser when asked
                    writer.Write(0x4C);
                    writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                    writer.Write(0x92 | (runAsAdmin ? 0x2000 : 0));
                    writer.Write(new byte[36]); // attributes, three times, file size, icon index
                    writer.Write(1); // SW_SHOWNORMAL
                    writer.Write(new byte[12]); // hot key, reserved
                    // LinkInfo: header, VolumeID of a fixed drive with an empty label, LocalBasePath, empty suffix
                    writer.Write(linkInfoHeaderSize + volumeIdSize + targetPath.Length + 1);
                    writer.Write(linkInfoHeaderSize);
                    writer.Write(1); // VolumeIDAndLocalBasePath
                    writer.Write(linkInfoHeaderSize);
                    writer.Write(linkInfoHeaderSize + volumeIdSize);
                    writer.Write(0);
                    writer.Write(linkInfoHeaderSize + volumeIdSize + targetPath.Length);
                    writer.Write(volumeIdSize);
                    writer.Write(3); // DRIVE_FIXED
                    writer.Write(0);
                    writer.Write(0x10);
                    writer.Write((byte)0);
                    writer.Write(targetPath);
                    writer.Write((byte)0);
                    // StringData: WORKING_DIR; then the terminal block
                    writer.Write((ushort)targetDirPath.Length);
                    writer.Write(Encoding.Unicode.GetBytes(targetDirPath));
                    writer.Write(0);
                }
                isSuccess = true;
                log?.Info($"Shortcut created: {shortcutPath} -> {Path.Combine(targetDirPath, exeName)}");
            }
            catch (Exception ex)
            {
                log?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return isSuccess;
        }
    }
}
