using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TalviVel
{
    /// <summary>
    /// 파일에 대한 암호화와 IV를 적용해 주는 클래스이다.
    /// </summary>
    public class KW_CryptoIni_AES : IDisposable// Rijndael에 대한 Encrypt & Decrypt class
    {
        /// <summary>
        /// Encryption에 사용되는 key string
        /// </summary>
        private string szPrivateKey;
        /// <summary>
        /// CBC 모드를 사용하는 경우 Share Secretes로 사용되는 축약 용어
        /// 최소한의 변경으로도 data의 어느 시점에 어느 위치에 있든 완전히 변경된다.
        /// </summary>
        private string szPrivateIV;
        /// <summary>
        /// AES 알고리즘 class
        /// </summary>
        private Rijndael aes;

        /// <summary>
        /// 생성자
        /// </summary>
        public KW_CryptoIni_AES()
        {
            // This instance serves only Encrypt and Decrypt. The byte and file methods build their
            // own Rijndael, so settings made here do not reach file encryption.
            aes = Rijndael.Create();
            // Encrypt and Decrypt use the UTF-8 bytes of these strings unchanged. The key must
            // therefore encode to 16, 24 or 32 bytes and the IV to 16, or setting Key or IV
            // throws. The byte methods instead pad or cut them to 32 and 16 bytes.
            szPrivateKey = @"PLACEHOLDER_PRIVATE_KEY_32_BYTES";
            szPrivateIV = @"PLACEHOLDER_IV16";
        }

        /// <summary>
        /// 파괴자
        /// </summary>
        ~KW_CryptoIni_AES()
        {
            // Dispose only calls GC.SuppressFinalize, so running it from here or more than once
            // has no further effect.
            Dispose();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// AES로 설정파일을 암호화한다.
        /// </summary>
        /// <param name="data">암호화할 데이타</param>
        /// <returns></returns>
        public string Encrypt(string data)
        {
            try
            {
                // Byte형 배열로 변환한다.
                byte[] bData = System.Text.Encoding.UTF8.GetBytes(data);

                // 암/복호화에 사용되는 Key 설정.
                aes.Key = System.Text.Encoding.UTF8.GetBytes(szPrivateKey);

                // IV 설정
                aes.IV = System.Text.Encoding.UTF8.GetBytes(szPrivateIV);

                // Block chaining mode 설정. chaining mode는 암호화된 block(16 byte 단위로 암호화를 수행함)이 어떻게 다른 block을 암호화하는데 영향을 미치는지를 나타낸다. ECB는 block들간의 영향이 없다는 것이다.
                // 그래서 ECB는 CBC(Cipher-block chaining. CBC는 이전 block에 영향을 받는다.)보다 덜 안전하지만 동일한 위치에 error가 발생한 영향을 적게 받으므로 복원하는 방식이 더 유리하다.
                aes.Mode = CipherMode.ECB;

                // Example: 20 bytes of UTF-8 become 32 bytes of cipher, with the last 12 plaintext
                // bytes each set to 0x0C. Exactly 16 bytes gain a full extra block and also become
                // 32.
                aes.Padding = PaddingMode.PKCS7;

                // 원본파일이 16 byte 단위가 아닐수 있으므로 padding이라는 것이 필요하다. 
                // PKCS7 방식은 마지막 block의 padding location에 padded number of byte의 value를 넣어준다. 
                ICryptoTransform Ict = aes.CreateEncryptor();

                // 변환
                byte[] bCipher = Ict.TransformFinalBlock(bData, 0, bData.Length);

                // Base64 keeps the cipher as text; Decrypt expects this same form.
                return Convert.ToBase64String(bCipher);
            }
            catch
            {
                throw;
            }
        }

        public byte[] EncryptByByte(byte[] data)
        {
            byte[] key = new byte[32];
            // PadRight adds spaces up to 32 characters, and the copy keeps the first 32 bytes, so
            // a 20-character ASCII key gets 12 spaces. DecryptByByte must derive the key the same
            // way or files will not decrypt.
            byte[] keytemp = System.Text.Encoding.UTF8.GetBytes(szPrivateKey.PadRight(key.Length));
            Array.Copy(keytemp, key, key.Length);//32bytes (256bits) key array

            byte[] iv = new byte[16];//16bytes (128bits) IVarray, allow zero
            byte[] ivtemp = System.Text.Encoding.UTF8.GetBytes(szPrivateIV.PadRight(iv.Length));
            Array.Copy(ivtemp, iv, iv.Length);//16bytes (128bits) IV array

            byte[] encrypted = null;
            // Rijndael.Create defaults to CBC with PKCS7 padding. Files therefore use CBC with
            // this IV while Encrypt uses ECB, so the two outputs are not interchangeable.
            Rijndael rjdl = Rijndael.Create();//define encryption algorithm

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, rjdl.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        // Without FlushFinalBlock the padded last block would be missing from ms
                        // when ToArray runs.
                        cs.FlushFinalBlock();
                        encrypted = ms.ToArray();
                    }
                }
            }
            catch
            {
                // Any failure yields null, which Encryption treats as failure.
                encrypted = null;
            }

            return encrypted;
        }

        /// <summary>
        /// AES로 설정파일을 해독한다.
        /// </summary>
        /// <param name="data">해독할 데이타</param>
        /// <returns></returns>
        public string Decrypt(string data)
        {
            try
            {
                // Text that is not Base64 throws FormatException, which reaches the caller.
                byte[] bCipher = Convert.FromBase64String(data);

                aes.Key = System.Text.Encoding.UTF8.GetBytes(szPrivateKey);
                aes.IV = System.Text.Encoding.UTF8.GetBytes(szPrivateIV);
                // ECB does not use the IV, but it is still assigned and must be 16 bytes. Mode and
                // padding must match Encrypt or the padding check fails.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                ICryptoTransform Ict = aes.CreateDecryptor();
                // A wrong key or altered cipher normally fails the PKCS7 check and throws
                // CryptographicException to the caller.
                byte[] bBuff = Ict.TransformFinalBlock(bCipher, 0, bCipher.Length);
                return System.Text.Encoding.UTF8.GetString(bBuff);
            }
            catch
            {
                throw;
            }
        }

        public byte[] DecryptByByte(byte[] data)
        {
            byte[] key = new byte[32];
            byte[] keytemp = System.Text.Encoding.UTF8.GetBytes(szPrivateKey.PadRight(key.Length));
            Array.Copy(keytemp, key, key.Length);//32bytes (256bits) key array

            byte[] iv = new byte[16];//16bytes (128bits) IVarray, allow zero
            byte[] ivtemp = System.Text.Encoding.UTF8.GetBytes(szPrivateIV.PadRight(iv.Length));
            Array.Copy(ivtemp, iv, iv.Length);//16bytes (128bits) IV array

            byte[] decrypted = null;
            Rijndael rjdl = Rijndael.Create();//define decrytion algorithm

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    using (CryptoStream cs = new CryptoStream(ms, rjdl.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                    {
                        using (MemoryStream temp = new MemoryStream())
                        {
                            byte[] igBuff = new byte[1024];
                            int nLength = 0;

                            // Read returns 0 at the end of the plaintext, where the padding is
                            // checked and stripped. A wrong key therefore fails here and ends in
                            // null.
                            while ((nLength = cs.Read(igBuff, 0, igBuff.Length)) > 0)
                            {
                                temp.Write(igBuff, 0, nLength);
                            }
                            decrypted = temp.ToArray();

                        }
                    }
                }
            }
            catch
            {
                decrypted = null;
            }

            return decrypted;
        }

        /// <summary>
        /// File을 읽는다.
        /// </summary>
        /// <param name="fileName">읽을 File명 </param>
        public byte[] ReadFile(string fileName)
        {
            //암호화할 내용이 들어있는 파일 
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
            // The stream above is opened outside the try, so a missing or locked file throws to
            // the caller, while a short read returns null. FileShare.None blocks other access
            // during the read.
            byte[] fileData = new byte[fs.Length];//Data를 넣을 byte형 배열

            int offset = 0;
            int limit = fileData.Length;

            try
            {
                while (limit > 0)
                {
                    int n = fs.Read(fileData, offset, limit);
                    // A return of 0 before the buffer is full means the file shrank during the
                    // read.
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("Error writing data" + n.ToString());
                    }

                    limit -= n;
                    offset += n;
                }
            }
            catch
            {
                fileData = null;
            }
            fs.Dispose();

            return fileData;
        }

        /// <summary>
        /// 파일을 쓴다.
        /// </summary>
        /// <param name="data">Write할 data</param>
        /// <param name="fileName">쓰여질 file명</param>
        /// <returns>true or false</returns>
        public bool WriteFile(byte[] data, string fileName)
        {
            bool bRval = true;

            try
            {
                // FileMode.Create truncates an existing file. On a failed write the partial file
                // is deleted and false is returned.
                FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                try
                {
                    fs.Write(data, 0, data.Length);
                    fs.Dispose();
                }
                catch
                {
                    fs.Dispose();

                    //실패할 경우 파일을 삭제한다.
                    FileInfo fi = new FileInfo(fileName);
                    fi.Delete();
                    bRval = false;
                }
                fs.Dispose();
            }
            catch
            {
                bRval = false;
            }

            return bRval;
        }

        /// <summary>
        /// 파일을 삭제한다.
        /// </summary>
        /// <param name="fileName"></param>
        public bool DeleteFile(string fileName)
        {
            try
            {
                File.Delete(fileName);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Encrypt file
        /// </summary>
        /// <param name="inputFileName">원본파일</param>
        /// <param name="outputFileName">출력파일</param>
        public bool Encryption(string inputFileName, string outputFileName)
        {
            bool bResult = false;

            FileInfo fi = new FileInfo(inputFileName);
            if (fi.Exists != true)
            {
                // A missing input returns false and leaves the output untouched.
                bResult = false;
            }
            else
            {
                try
                {
                    //암호화할 내용이 들어있는 파일 읽기.
                    byte[] fileData;
                    byte[] encryteData;

                    // The whole input is in memory and its stream disposed before WriteFile opens
                    // the output. Input and output may therefore be the same file, which
                    // SetInifile relies on to encrypt in place.
                    fileData = ReadFile(inputFileName);

                    if (fileData != null)
                    {
                        //파일에 대한 암호화 수행
                        encryteData = EncryptByByte(fileData);

                        if (encryteData == null)
                        {
                            bResult = false;
                        }
                        else
                        {
                            //output file에 대한 내용 쓰기
                            if (WriteFile(encryteData, outputFileName) == true)
                            {
                                bResult = true;
                            }
                            else
                            {
                                bResult = false;
                            }
                        }
                    }

                }
                catch
                {
                    return false;
                }
            }

            return bResult;
        }

        /// <summary>
        /// 파일을 해독하여 outputFileName으로 결과물 생성
        /// </summary>
        /// <param name="inputFileName">알고리즘으로 암호화된 File명</param>
        /// <param name="outputFileName">해독 File명</param>
        /// <returns>false or true</returns>
        public bool Decryption(string inputFileName, string outputFileName)
        {
            bool bResult = false;

            FileInfo finfo = new FileInfo(inputFileName);
            if (finfo.Exists != true)
            {
                bResult = false;
            }
            else
            {
                try
                {
                    //Delcrypt할 내용이 들어있는 파일 읽기.
                    byte[] fileData;
                    byte[] decrytData;

                    fileData = ReadFile(inputFileName);
                    if (fileData != null)
                    {
                        //파일에 대한 Decryption 수행
                        decrytData = DecryptByByte(fileData);

                        // On a failed decrypt nothing is written, so no partial plaintext file
                        // appears.
                        if (decrytData == null)
                        {
                            bResult = false;
                        }
                        else
                        {
                            //output file에 대한 내용 쓰기 
                            if (WriteFile(decrytData, outputFileName) == true)
                            {
                                bResult = true;
                            }
                            else
                            {
                                bResult = false;
                            }
                        }
                    }
                }
                catch
                {
                    bResult = false;
                }
            }

            return bResult;
        }

        /// <summary>
        /// 암호화, 해독화, IV를 수행할 임시파일을 생성한다.
        /// </summary>
        /// <param name="fileName">생성할 파일명</param>
        /// <returns>생성된 파일 이름</returns>
        public string CreateTempFileName(string fileName)
        {
            string strTempFile = fileName;

            try
            {
                //로컬 사용자 폴더
                RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                string LocalAppDataPath = (string)regkey.GetValue("Local AppData");
                regkey.Close();

                // Example: C:\cfg\app.ini becomes app_temp.ini directly under the Local AppData
                // folder read from the registry.
                strTempFile = Path.GetFileNameWithoutExtension(fileName) + "_temp" + Path.GetExtension(fileName);

                //파일에 경로만 있을 때를 제외.
                strTempFile = LocalAppDataPath + "\\" + Path.GetFileName(strTempFile);
            }
            catch
            {
                return strTempFile;
            }

            return strTempFile;
        }

        public bool FileExist(string szFile)
        {
            return File.Exists(szFile);
        }
    }
}
