/*
 * Wraps Windows registry access in static helpers. Each one maps an HKMODE value to a root key,
 * opens a subkey path and performs one check, read, write or delete. Each helper logs its result
 * through an optional ILogger and catches any exception in its body. It logs the details as Fatal,
 * records WIN_ERROR with the exception type name and message in the shared CErrorHandler instance,
 * and returns false or an empty string. A missing path is not an error, so it yields the same
 * false or empty result without touching CErrorHandler. Callers needing the reason must inspect
 * that handler, which these helpers never reset on success.
 */
using Microsoft.Win32;
using System;

namespace CSharpUtils.RegUtils
{
    public static class CRegUtils
    {
        /// <summary>
        /// Opens the path read-only and treats a non-null key as existing; a path the process may
        /// not read throws, lands in the catch block and also reports false.
        /// </summary>
        public static bool RegCheckPathExists(HKMODE hk_mode, in string reg_path, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                // The using disposes only the opened subkey; the root from
                // GetRegistryKeyBasedOnHKMode is a shared static object and stays open.
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path))
                {
                    if (key != null)
                    {
                        b_ret = true;
                    }
                }
                // Both success and absence log at Info with the boolean, so a false here means the
                // path was not found.
                logger_handle?.Info(string.Format("res: {0} reg_path: {1}\\{2}", b_ret, hk_mode.ToString(), reg_path));
            }
            catch (Exception ex)
            {
                // Logs the message, the full exception text and the inner exception, printing NULL
                // when there is none.
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// key_name is a value name under reg_path, not a subkey; GetValue returns null when that
        /// value is absent, giving false.
        /// </summary>
        public static bool RegCheckKeyExists(HKMODE hk_mode, in string reg_path, in string key_name, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path))
                {
                    if (key != null)
                    {
                        b_ret = key.GetValue(key_name) != null;
                    }
                }
                logger_handle?.Info(string.Format("reg_path: {0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path, key_name, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// Returns the value converted with ToString, so a DWORD holding 1 comes back as 1; a
        /// missing path or value gives an empty string, as does an exception.
        /// </summary>
        public static string RegReadKey(HKMODE hk_mode, in string reg_path, in string key_name, CSLogger.ILogger logger_handle = null)
        {
            string reg_key_value = "";
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path))
                {
                    if (key != null)
                    {
                        // GetValue expands environment variables in REG_EXPAND_SZ values by
                        // default, so the returned text is the expanded form.
                        object val = key.GetValue(key_name);
                        reg_key_value = val != null ? val.ToString() : "";
                    }
                }
                logger_handle?.Info(string.Format("reg_path: {0}\\{1}\\{2} val: {3}", hk_mode.ToString(), reg_path, key_name, reg_key_value));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return reg_key_value;
        }

        /// <summary>
        /// Same result rules as the other overload, but it chooses the registry view. With is_OS_64
        /// false it uses the process's default view, where a 32-bit process on 64-bit Windows is
        /// redirected to WOW6432Node under HKLM. With true it opens the 64-bit view directly, so
        /// such a process reads the native keys.
        /// </summary>
        public static string RegReadKey(HKMODE hk_mode, in string reg_path, in string key_name, bool is_OS_64, CSLogger.ILogger logger_handle = null)
        {
            string reg_key_value = "";
            try
            {
                // OpenBaseKey takes a RegistryHive, not a RegistryKey, so the hive must match the
                // key chosen on the next line.
                RegistryHive registryHive = GetRegistryHiveBasedOnHKMode(hk_mode);
                RegistryKey registryKey = GetRegistryKeyBasedOnHKMode(hk_mode);
                if (is_OS_64)
                {
                    registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                if (registryKey != null)
                {
                    using (RegistryKey key = registryKey.OpenSubKey(reg_path))
                    {
                        if (key != null)
                        {
                            object val = key.GetValue(key_name);
                            reg_key_value = val != null ? val.ToString() : "";
                        }
                    }
                }
                logger_handle?.Debug(string.Format("reg_path: {0}\\{1}\\{2} val: {3}", hk_mode.ToString(), reg_path, key_name, reg_key_value));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return reg_key_value;
        }

        /// <summary>
        /// Deletes one named value after opening the path writable. A missing path returns false
        /// with no error recorded. A missing value makes DeleteValue throw, so it is logged as
        /// Fatal, recorded in CErrorHandler and also returns false.
        /// </summary>
        public static bool RegDelKey(HKMODE hk_mode, in string reg_path, in string key_name, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(key_name);
                        b_ret = true;
                    }
                }
                logger_handle?.Info(string.Format(" {0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path, key_name, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// Removes reg_path with every subkey and value below it. The target is first opened
        /// writable only to test that it exists and is accessible. The tree is then deleted through
        /// the root key, because DeleteSubKeyTree takes a path relative to the key it is called on.
        /// </summary>
        public static bool RegDelSubKeyTree(HKMODE hk_mode, in string reg_path, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode);
                using (RegistryKey key_to_del = key.OpenSubKey(reg_path, true))
                {
                    if (key_to_del != null)
                    {
                        key.DeleteSubKeyTree(reg_path);
                        b_ret = true;
                    }
                }
                logger_handle?.Info(string.Format(" {0}\\{1} res: {2}", hk_mode.ToString(), reg_path, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// Creates folder_name as a subkey of an existing reg_path; the parent is not created, so a
        /// missing parent returns false. CreateSubKey opens an existing subkey instead of failing,
        /// so repeating the call still returns true, and a name containing backslashes creates each
        /// missing level.
        /// </summary>
        public static bool RegCreateFolder(HKMODE hk_mode, in string reg_path, in string folder_name, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path, true))
                {
                    if (key != null)
                    {
                        // The returned handle is disposed at once because only the creation is
                        // wanted.
                        key.CreateSubKey(folder_name)?.Dispose();
                        b_ret = true;
                    }
                }
                logger_handle?.Debug(string.Format("{0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path, folder_name, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// Writes key_value as a REG_DWORD named key_name, creating the value or replacing an
        /// existing one of any kind; the parent path must already exist.
        /// </summary>
        public static bool RegCreateDwordKey(HKMODE hk_mode, in string reg_path, in string key_name, in int key_value, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path, true))
                {
                    if (key != null)
                    {
                        key.SetValue(key_name, key_value, RegistryValueKind.DWord);
                        b_ret = true;
                    }
                }
                logger_handle?.Debug(string.Format("{0}\\{1}\\{2} val: {3} res: {4}", hk_mode.ToString(), reg_path, key_name, key_value, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// SetValue with a string writes REG_SZ, replacing an existing value of the same name
        /// whatever its kind.
        /// </summary>
        public static bool RegCreateKey(HKMODE hk_mode, in string reg_path, in string key_name, in string key_value, CSLogger.ILogger logger_handle = null)
        {
            bool b_ret = false;
            try
            {
                using (RegistryKey key = GetRegistryKeyBasedOnHKMode(hk_mode).OpenSubKey(reg_path, true))
                {
                    if (key != null)
                    {
                        key.SetValue(key_name, key_value);
                        b_ret = true;
                    }
                }
                logger_handle?.Debug(string.Format("{0}\\{1}\\{2} val: {3} res:{4}", hk_mode.ToString(), reg_path, key_name, key_value, b_ret));
            }
            catch (Exception ex)
            {
                logger_handle?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"));
                ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return b_ret;
        }

        /// <summary>
        /// Returns the shared static root keys, which callers must not dispose. Any HKMODE not
        /// listed falls back to the current user's hive, as in GetRegistryHiveBasedOnHKMode; the
        /// two switches must stay matched for the 64-bit read to reach the same hive.
        /// </summary>
        private static RegistryKey GetRegistryKeyBasedOnHKMode(HKMODE hk_mode)
        {
            switch (hk_mode)
            {
                case HKMODE.HKU:
                    return Registry.Users;
                case HKMODE.HKCR:
                    return Registry.ClassesRoot;
                case HKMODE.HKCU:
                    return Registry.CurrentUser;
                case HKMODE.HKLM:
                    return Registry.LocalMachine;
                default:
                    return Registry.CurrentUser;
            }
        }

        /// <summary>
        /// Hive counterpart of GetRegistryKeyBasedOnHKMode, used where OpenBaseKey needs a
        /// RegistryHive.
        /// </summary>
        private static RegistryHive GetRegistryHiveBasedOnHKMode(HKMODE hk_mode)
        {
            switch (hk_mode)
            {
                case HKMODE.HKU:
                    return RegistryHive.Users;
                case HKMODE.HKCR:
                    return RegistryHive.ClassesRoot;
                case HKMODE.HKCU:
                    return RegistryHive.CurrentUser;
                case HKMODE.HKLM:
                    return RegistryHive.LocalMachine;
                default:
                    return RegistryHive.CurrentUser;
            }
        }
    }
}
