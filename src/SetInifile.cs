/*
 * Writes, deletes and flushes INI entries through WritePrivateProfileString, creating the file
 * first if it is missing. For extensions other than .lng, .cfg and .lst the file is kept
 * encrypted: the first edit decrypts it with KW_CryptoIni_AES into a temp copy, all edits go to
 * that copy, and UpdateFile flushes it and encrypts it back over the original. Dispose deletes the
 * copy, so UpdateFile must run before Dispose or the edits are lost. GetIniFile computes the same
 * temp path for the same file and deletes it when constructed, discarding edits not yet saved.
 */
using System;
using System.Runtime.InteropServices; //<= for DllImport
using System.Globalization; //<= for CultureInfo
using System.IO;

namespace TalviVel
{
    /// <summary>
    /// Set Ini File.
    /// </summary>
    public class SetInifile
    {
        /* Declare all needed functions and variables */
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);
        /// <summary>
        /// Helper that encrypts, decrypts and picks the temp path; it is disposed in Dispose(true).
        /// </summary>
        private KW_CryptoIni_AES AES = new KW_CryptoIni_AES();
        public string FilePath;
        bool isCorrectExtName = false;
        bool isDisposed = false;
        string fileExtName;
        string TempFilePath;

        public SetInifile(string INIPath)
        {
            //Check for file existance
            FileInfo fi = new FileInfo(INIPath);
            if (!fi.Exists)
            {//There is no IniFile exist.
                //파일을 생성한다.
                StreamWriter stmW = new StreamWriter(INIPath, false, System.Text.Encoding.Unicode);
                //완료 후에도 닫아줘야 함.
                fileExtName = Path.GetExtension(INIPath);

                // Case-sensitive, matching the extension check further down.
                if (fileExtName == ".lng" || fileExtName == ".cfg" || fileExtName == ".lst")
                {
                    stmW.Close();
                }
                else
                {
                    try
                    {
                        stmW.Write("");
                        stmW.Close();
                        // Encryption reads the whole file into memory and closes it before
                        // writing, so encrypting onto the same path works; a failure here is
                        // ignored.
                        AES.Encryption(INIPath, INIPath);
                    }
                    catch
                    {
                    }
                }
            }

            //If all is ok, assign ini path to internal variables
            FilePath = Path.GetFullPath(INIPath);


            //확장자가 lng, cfg, lst인 경우 암호화를 하지 않는다.
            fileExtName = Path.GetExtension(INIPath);
            if (fileExtName != ".lng" && fileExtName != ".cfg" && fileExtName != ".lst")
            {
                isCorrectExtName = true;
                // Unlike the reader's constructor, an existing file at this path is kept, so the
                // first edit reuses it instead of decrypting.
                TempFilePath = AES.CreateTempFileName(FilePath);
            }
        }

        /// <summary>
        /// 파괴자
        /// </summary>
        ~SetInifile()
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
                // Deletes the temp copy whether or not UpdateFile ran; for unencrypted files the
                // path is null and DeleteFile just returns false.
                if (disposing)
                {
                    //임시파일인 _temp 파일을 제거한다.
                    AES.DeleteFile(TempFilePath);
                    AES.Dispose();
                }
            }

            isDisposed = true;
        }

        public bool INIFileExist()
        {
            return File.Exists(FilePath);
        }

        /// <summary>
        /// INI파일에 string 값을 설정해 준다.
        /// </summary>
        /// <param name="section">section</param>
        /// <param name="key">key</param>
        /// <param name="Value">value</param>
        public void SetStrValue(string section, string key, string Value)
        {
            // Only the first edit, or the first one after the copy was removed, decrypts the
            // original.
            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }
            try
            {
                // Once the extension marks the file encrypted, writes always target the temp path,
                // which the API creates if decryption produced none.
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    WritePrivateProfileString(section, key, Value, FilePath);
                }
                else
                {
                    WritePrivateProfileString(section, key, Value, TempFilePath);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// INI파일에 Int 값을 설정해 준다.
        /// </summary>
        /// <param name="section">section</param>
        /// <param name="key">key</param>
        /// <param name="Value">value</param>
        public void SetIntValue(string section, string key, int Value)
        {
            try
            {
                // Invariant culture keeps the digits independent of locale, so -5 is written as
                // "-5".
                this.SetStrValue(section, key, Value.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        /// <summary>
        /// INI파일에 Boolean값을 설정해 준다.
        /// </summary>
        /// <param name="section">section</param>
        /// <param name="key">key</param>
        /// <param name="Value">value</param>
        public void SetBoolVale(string section, string key, bool Value)
        {
            try
            {
                // Writes "True" or "False", which GetIniFile.GetBoolValue parses back.
                this.SetStrValue(section, key, Convert.ToString(Value));
            }
            catch
            {
            }
        }

        public void DelSection(string section)
        {
            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }
            try
            {
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    // A null key removes the whole section with all its keys.
                    WritePrivateProfileString(section, null, null, FilePath);
                }
                else
                {
                    WritePrivateProfileString(section, null, null, TempFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 지정한 section의 key 를 삭제
        /// </summary>
        public void DeleteKey(string section, string key)
        {
            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }
            try
            {
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    // A null value removes only this key.
                    WritePrivateProfileString(section, key, null, FilePath);
                }
                else
                {
                    WritePrivateProfileString(section, key, null, TempFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 현재 파일 기준으로 완전 변경하여 반영
        /// </summary>
        public void UpdateFile()
        {
            if (isCorrectExtName == true && AES.FileExist(TempFilePath) == false)
            {
                AES.Decryption(FilePath, TempFilePath);
            }

            try
            {
                if (isCorrectExtName == false && AES.FileExist(TempFilePath) == false)
                {
                    // All-null arguments flush the system's cached profile writes, so the temp
                    // file on disk is complete before it is encrypted below.
                    WritePrivateProfileString(null, null, null, FilePath);
                }
                else
                {
                    WritePrivateProfileString(null, null, null, TempFilePath);
                }
            }
            catch
            {
            }

            if (isCorrectExtName == true)
            {//임시 파일일 경우 파일을 암호화 한 후 원래의 Ini파일에 쓴다.
                // Encrypts the temp copy over the original; the copy stays, so later edits build
                // on it until Dispose removes it.
                AES.Encryption(TempFilePath, FilePath);
            }
        }
    }
}
