/*
 * Checks the AES helper on strings and on files. A string must survive Encrypt then Decrypt, and
 * its cipher text must be valid Base64 that differs from the input. A file must survive Encryption
 * then Decryption without the plain text showing in the encrypted bytes. Both a missing input file
 * and a file that was never encrypted make the file methods return false.
 */
using System;
using System.IO;
using System.Text;
using TalviVel;
using Xunit;

namespace TalviVel.Tests
{
    public class CryptoIniTests
    {
        [Fact]
        public void StringSurvivesEncryptThenDecrypt()
        {
            var aes = new KW_CryptoIni_AES();
            // Mixes ASCII with non-ASCII characters so the round trip covers multi-byte text.
            string plain = "User=kim; 설정";

            string cipher = aes.Encrypt(plain);

            Assert.NotEqual(plain, cipher);
            // FromBase64String throws on malformed input, so this also checks that the cipher text
            // is valid Base64.
            Assert.NotEmpty(Convert.FromBase64String(cipher));
            Assert.Equal(plain, aes.Decrypt(cipher));
        }

        [Fact]
        public void FileSurvivesEncryptionThenDecryption()
        {
            var aes = new KW_CryptoIni_AES();
            string plain = "[Main]\r\nUser=kim\r\n";
            // The encrypted and decrypted paths are built from one temp file name, so the three
            // paths never collide.
            string input = Path.GetTempFileName(), encrypted = input + ".enc", output = input + ".dec";
            File.WriteAllText(input, plain);

            Assert.True(aes.Encryption(input, encrypted));
            Assert.DoesNotContain("kim", Encoding.UTF8.GetString(File.ReadAllBytes(encrypted)));
            Assert.True(aes.Decryption(encrypted, output));
            Assert.Equal(plain, File.ReadAllText(output));
            Assert.True(aes.DeleteFile(encrypted));
            Assert.False(aes.FileExist(encrypted));
        }

        [Fact]
        public void MissingOrUnencryptedFileIsRefused()
        {
            var aes = new KW_CryptoIni_AES();
            string plain = Path.GetTempFileName();
            File.WriteAllText(plain, "[Main]\r\nUser=kim\r\n");

            Assert.False(aes.Encryption(plain + ".missing", plain + ".enc"));
            // This file holds plain INI text that was never encrypted, so Decryption is expected
            // to return false.
            Assert.False(aes.Decryption(plain, plain + ".dec"));
        }
    }
}
