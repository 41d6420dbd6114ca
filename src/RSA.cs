/*
 * Wraps an RSACryptoServiceProvider bound to a named exchange-key container, kept in the machine
 * key store unless the caller asks otherwise. The constructor opens an existing container through
 * RSAKeyLoad. Encrypt and Decrypt then turn UTF-16 text into OAEP-padded Base64 ciphertext and
 * back, and ssDecrypt copies the plaintext into a read-only SecureString. Every failure is caught,
 * recorded in hasError and errormessage, logged if a CLog is present, and returned as null or
 * false. RSAKeyLoadOrCreate makes sure a container and a key file exist, then clears the provider,
 * so a later RSAKeyLoad is needed before encrypting or decrypting.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IxveVel
{
    public class RSA
    {
        /// <summary>
        /// Null until a load succeeds; while it is null, Encrypt and Decrypt fail into their catch
        /// blocks and return null.
        /// </summary>
        RSACryptoServiceProvider rp = null;
        CLog _spl = null;
        public RSA(string Key_Name = "ELLATEC", bool useMachineStore = true, CLog spl = null)
        {
            hasError = false;
            errormessage = null;
            RSAKeyLoad(Key_Name, useMachineStore, spl);
            _spl = spl;
        }
        /// <summary>
        /// Set by any failed call and reset only by the constructor, so it stays true after later
        /// successes.
        /// </summary>
        public bool hasError = false;
        public string errormessage = string.Empty;


        /// <summary>
        /// With UseExistingKey, the provider throws when the container does not exist rather than
        /// creating it. The error is recorded, false is returned and rp keeps its previous value.
        /// </summary>
        public bool RSAKeyLoad(string Key_Name = "ELLATEC", bool useMachineStore = true, CLog spl = null)
        {
            bool ok = false;
            if (spl != null)
                _spl = spl;
            CspParameters cspParams = new CspParameters
            {
                Flags = CspProviderFlags.UseExistingKey,
                KeyContainerName = Key_Name,
                KeyNumber = (int)KeyNumber.Exchange
            };

            if (useMachineStore)
                cspParams.Flags |= CspProviderFlags.UseMachineKeyStore;
            try
            {
                rp = new RSACryptoServiceProvider(cspParams);
                ok = true;
            }
            catch (Exception e)
            {
                hasError = true;
                errormessage = e.Message;
                _spl?.WriteException("RSA.RSAKeyLoad", ex: e);
            }
            return ok;
        }

        public string Decrypt(string base64String)
        {
            string s = null;
            try
            {
                Byte[] encryptedBytes = Convert.FromBase64String(base64String);
                // True selects OAEP padding, which must match the padding Encrypt uses.
                Byte[] decryptedBytes = rp.Decrypt(encryptedBytes, true);

                s = Encoding.Unicode.GetString(decryptedBytes);
            }
            catch (Exception e)
            {
                hasError = true;
                errormessage = e.Message;
                _spl?.WriteException("RSA.Decrypt", ex: e);
            }
            return s;
        }

        public string Encrypt(string pwd)
        {
            string s = null;
            try
            {
                Byte[] pwdBytes = Encoding.Unicode.GetBytes(pwd);
                // With OAEP and a 2048-bit key, for example, the input is limited to 214 bytes,
                // which is 107 UTF-16 characters; longer text throws and gives null.
                Byte[] encryptedBytes = rp.Encrypt(pwdBytes, true);
                s = Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception e)
            {
                hasError = true;
                errormessage = e.Message;
                _spl?.WriteException("RSA.Encrypt", ex: e);
            }
            return s;
        }

        public SecureString ssDecrypt(string base64String)
        {
            SecureString ss = null;
            try
            {
                ss = new SecureString();
                // Decrypt handles its own errors and returns null on failure. Reading the length
                // of a null result then throws into the catch below, which returns the
                // SecureString created above.
                string a = Decrypt(base64String);

                for (int i = 0; i < a.Length; i++)
                {
                    ss.AppendChar(a[i]);
                }
                ss.MakeReadOnly();
            }
            catch (Exception e)
            {
                hasError = true;
                errormessage = e.Message;
                _spl?.WriteException("RSA.ssDecrypt", ex: e);
            }
            return ss;
        }
        /// <summary>
        /// Opens the key container if it exists. Otherwise it imports the key from
        /// KeyFileFolder/Key_Name.xml, or creates a new 2048-bit exchange key. It then writes the
        /// private key to that file if the file is missing and clears the provider.
        /// </summary>
        public void RSAKeyLoadOrCreate(string Key_Name = "ELLATEC", bool useMachineStore = true, string KeyFileFolder = @"c:/temp")
        {
            string method = null;
            _spl?.KvClear();
            _spl?.KvAdd(CLog.skeys.KeyName, Key_Name);
            _spl?.KvAdd(CLog.skeys.inputFolder, KeyFileFolder);
            string fileName = Path.Combine(KeyFileFolder, Key_Name + ".xml");
            CspParameters cspParams = new CspParameters
            {
                Flags = CspProviderFlags.UseExistingKey,
                KeyContainerName = Key_Name,
                KeyNumber = (int)KeyNumber.Exchange
            };

            if (useMachineStore)
                cspParams.Flags |= CspProviderFlags.UseMachineKeyStore;
            try
            {
                rp = new RSACryptoServiceProvider(cspParams);
            }
            catch
            {
                rp = null;
            }
            // No usable container exists; NoFlags lets the provider create one so that the
            // imported key can be persisted in it.
            if (rp == null)
            {
                if (File.Exists(fileName))
                {
                    CspParameters cspParams1 = new CspParameters
                    {
                        Flags = CspProviderFlags.NoFlags,
                        KeyContainerName = Key_Name,
                        KeyNumber = (int)KeyNumber.Exchange
                    };
                    if (useMachineStore)
                        cspParams1.Flags |= CspProviderFlags.UseMachineKeyStore;

                    rp = new RSACryptoServiceProvider(cspParams1);
                    // The file holds a full key in XML, in the form written below by
                    // ToXmlString(true).
                    rp.FromXmlString(File.ReadAllText(fileName));
                    rp.PersistKeyInCsp = true;
                }
                else
                {
                    CspParameters cspParams1 = new CspParameters
                    {
                        KeyContainerName = Key_Name,
                        Flags = CspProviderFlags.UseArchivableKey | CspProviderFlags.NoPrompt,
                        KeyNumber = (int)KeyNumber.Exchange
                    };
                    if (useMachineStore)
                        cspParams1.Flags |= CspProviderFlags.UseMachineKeyStore;
                    try
                    {
                        method = "RSA Provider";
                        // A failure here is recorded and leaves rp null, so no file is written.
                        rp = new RSACryptoServiceProvider(2048, cspParams1);
                        _spl?.WriteSplunkLog("RSAKeyLoadOrCreate", method, CLog.iseverity.info);
                    }
                    catch (Exception ex)
                    {
                        hasError = true;
                        errormessage = ex.Message;
                        _spl?.WriteException("RSAKeyLoadOrCreate", method, ex);
                    }
                }
            }
            // The file is written only when it is missing, and it includes the private key; file
            // errors here are not caught and reach the caller.
            if (rp != null && !File.Exists(fileName))
            {
                rp.PersistKeyInCsp = true;

                File.WriteAllText(fileName, rp.ToXmlString(true));
            }
            // Releases the provider; rp stays non-null but cannot be used again.
            if(rp != null)
                rp.Clear();
        }
    }
}
