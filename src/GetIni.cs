/*
 * Reads string, integer and boolean values, section names and key names from an INI file through
 * the Win32 profile functions. Files whose extension is not .lng, .cfg or .lst are treated as
 * encrypted: the first read decrypts the whole file with KW_CryptoIni_AES into a temp copy, and
 * every later read goes to that copy. The constructor deletes any copy already at that path so the
 * first read decrypts current contents, and Dispose deletes it again. The typed getters and both
 * listing methods share the same step that picks the file to read.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Specialized;
using System.IO;
using System.Security;

namespace TalviVel
{
    /// <summary>
    /// Get Ini File
    /// </summary>
    public class GetIniFile : IDisposable
    {
        /// <summary>
        /// Integer division gives 32767, used as the character capacity of every read buffer;
        /// longer results are cut short by the API.
        /// </summary>
        public const int MaxSectionSize = int.MaxValue / 65536;//INT_MAX, which is 2^31 - 1 (2147483647), 32767
        private KW_CryptoIni_AES AES = new KW_CryptoIni_AES();
        public string FilePath;
        /// <summary>
        /// True means the file is treated as encrypted and reads go to TempFilePath; when false,
        /// TempFilePath stays null.
        /// </summary>
        bool isCorrectExtName = false;
        bool isDisposed = false;
        string fileExtName;
        string TempFilePath;

        public GetIniFile(string INIPath)
        {
            FilePath = Path.GetFullPath(INIPath);
            // GetExtension keeps the dot and the comparisons below are case-sensitive, so ".CFG"
            // counts as encrypted.
            fileExtName = Path.GetExtension(INIPath);

            //확장자가 lng, cfg, lst인 경우 암호화를 하지 않는다.
            if (fileExtName != ".lng" && fileExtName != ".cfg" && fileExtName != ".lst")
            {
                isCorrectExtName = true;
                TempFilePath = AES.CreateTempFileName(FilePath);

                // Removes a decrypted copy left at this path, which SetInifile also computes for
                // the same file, so reads start from the encrypted original.
                AES.DeleteFile(TempFilePath);
            }
        }

        /// <summary>
        /// 파괴자
        /// </summary>
        ~GetIniFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    // For unencrypted files TempFilePath is null and File.Exists returns false, so
                    // nothing is deleted.
                    if (File.Exists(TempFilePath))
                    {
                        AES.DeleteFile(TempFilePath);
                    }

                    AES.Dispose();
                }
            }

            isDisposed = true;
        }

        public bool INIFileExist()
        {
            return File.Exists(FilePath);
        }

        public string GetStrValue(string section, string key, string defValue)
        {
            // A null section or key returns the default without touching the file; key listing
            // goes through GetAllKey instead.
            if (section == null || key == null)
                return defValue;

            // Decryption happens once per instance, and later reads reuse the copy, so changes to
            // the encrypted file are not seen until the copy is deleted.
            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }

            StringBuilder retVal = new StringBuilder(MaxSectionSize);
            // Once the extension marks the file encrypted, the temp path is read even if
            // decryption produced no copy, and a missing file yields defValue.
            if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
            {
                NativeMethods.GetPrivateProfileString(section, key, defValue, retVal, MaxSectionSize, FilePath);
            }
            else
            {
                NativeMethods.GetPrivateProfileString(section, key, defValue, retVal, MaxSectionSize, TempFilePath);
            }
            return retVal.ToString();
        }

        public int GetIntValue(string section, string key, int defValue)
        {
            // The default is passed as text so a missing key round-trips: defValue 7 becomes "7"
            // and returns 7, while a stored "abc" makes Convert.ToInt32 throw and the catch
            // returns defValue.
            string s = GetStrValue(section, key, Convert.ToString(defValue));
            try
            {
                return Convert.ToInt32(s);
            }
            catch
            {
                return defValue;
            }
        }

        public bool GetBoolValue(string section, string key, bool defValue)
        {
            // Convert.ToBoolean accepts True or False in any case; a stored "1" throws and falls
            // back to defValue.
            string s = GetStrValue(section, key, Convert.ToString(defValue));
            try
            {
                return Convert.ToBoolean(s);
            }
            catch
            {
                return defValue;
            }
        }

        public string[] GetAllSection()
        {//kernal32.dll 함수 불러서 쓰기 
            string[] ret;
            int retVal;

            // 65534 bytes, room for 32767 UTF-16 characters, freed in the finally block.
            IntPtr ptr = Marshal.AllocCoTaskMem(MaxSectionSize * sizeof(char));

            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }

            try
            {
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    retVal = NativeMethods.GetPrivateProfileSectionNames(ptr, (uint)MaxSectionSize, FilePath);
                }
                else
                {
                    retVal = NativeMethods.GetPrivateProfileSectionNames(ptr, (uint)MaxSectionSize, TempFilePath);
                }

                ret = ConvertNullSeperatedStringToStringArray(ptr, retVal);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
            return ret;
        }

        public string[] GetAllKey(string section)
        {
            int valLength;
            string[] ret;

            IntPtr ptr = Marshal.AllocCoTaskMem(MaxSectionSize * sizeof(char));

            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }

            try
            {
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    // A null key makes the API write every key name of the section as a
                    // null-separated list, returning its length without the final terminator.
                    valLength = NativeMethods.GetPrivateProfileString(section, null, null, ptr, (uint)MaxSectionSize, FilePath);
                }
                else
                {
                    valLength = NativeMethods.GetPrivateProfileString(section, null, null, ptr, (uint)MaxSectionSize, TempFilePath);
                }

                ret = ConvertNullSeperatedStringToStringArray(ptr, valLength);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            return ret;
        }

        public void GetAllValue(string section, ref NameValueCollection ValueList)
        {
            string[] keys = this.GetAllKey(section);
            // Existing entries are cleared first, then each key costs one more profile read with
            // an empty default.
            ValueList.Clear();
            foreach (string key in keys)
            {
                ValueList.Add(key, GetStrValue(section, key, ""));
            }

        }

        public bool KeyExists(string section, string key)
        {
            string[] keys = this.GetAllKey(section);
            bool exists = false;
            foreach (string k in keys)
            {
                // String equality here is ordinal and case-sensitive, unlike the profile lookup
                // itself.
                if (key == k)
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }

        static string[] ConvertNullSeperatedStringToStringArray(IntPtr ptr, int valLength)
        {
            string[] ret;
            if (valLength == 0)
            {
                //an empty string
                ret = new string[0];
            }
            else
            {
                // Drops the last separator before splitting: keys a and b fill a\0b\0\0 with
                // length 4, so 3 characters are read and split into [a, b].
                string s = Marshal.PtrToStringAuto(ptr, valLength - 1);//remove final null character
                ret = s.Split('\0');//separate it by a null character
            }
            return ret;
        }
    }

    [SuppressUnmanagedCodeSecurity]//<= no stack walk for unmanaged code permission
    static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "GetPrivateProfileSectionNames")]
        public static extern int GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, uint nSize, string lpFileName);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "GetPrivateProfileString")]
        public static extern uint GetPrivateProfileString(string section, string key, string defValue, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// IntPtr overload for multi-string results, since StringBuilder marshaling would stop at
        /// the first null character.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "GetPrivateProfileString")]
        public static extern int GetPrivateProfileString(string section, string key, string defValue, IntPtr lpReturnedString, uint size, string filePath);
    }
}
