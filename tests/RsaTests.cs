/*
 * Takes one named RSA key container through its life. Loading it before it exists fails and logs
 * the error. RSAKeyLoadOrCreate then creates it and writes the key as XML into a folder, and later
 * instances with the same name encrypt and decrypt with it. The finally block removes both the
 * container and the folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Xunit;

public class RsaTests
{
    [Fact]
    public void KeyContainerIsCreatedLoadedAndUsed()
    {
        string name = LogFile.Unique("ixvevelkey");
        string folder = Path.Combine(Path.GetTempPath(), name);
        Directory.CreateDirectory(folder);
        try
        {
            var log = new IxveVel.CLog(name);
            // No container with this name exists yet, so the load fails and the error goes to
            // errormessage, hasError and the log passed in.
            var missing = new IxveVel.RSA(name, false, log);
            Assert.False(string.IsNullOrEmpty(missing.errormessage));
            Assert.True(missing.hasError);
            log.CloseSplunkLog();
            Assert.Contains(LogFile.Lines(name), l => l.Contains("modulestep=\"RSA.RSAKeyLoad\""));

            new IxveVel.RSA(name, false).RSAKeyLoadOrCreate(name, false, folder);
            using (var written = new RSACryptoServiceProvider())
            {
                written.FromXmlString(File.ReadAllText(Path.Combine(folder, name + ".xml")));
                Assert.Equal(2048, written.KeySize);
            }

            var rsa = new IxveVel.RSA(name, false);
            Assert.True(string.IsNullOrEmpty(rsa.errormessage));
            string secret = rsa.Encrypt("p@ss wörd");
            Assert.NotEqual("p@ss wörd", secret);
            // A fresh instance can decrypt, so the key lives in the named container rather than in
            // one object.
            Assert.Equal("p@ss wörd", new IxveVel.RSA(name, false).Decrypt(secret));
            var ss = rsa.ssDecrypt(secret);
            Assert.Equal("p@ss wörd", Marshal.PtrToStringUni(Marshal.SecureStringToGlobalAllocUnicode(ss)));
            Assert.True(ss.IsReadOnly());

            // Input the key cannot decrypt returns null instead of throwing, and it sets hasError.
            Assert.Null(rsa.Decrypt("bm90IGEgY2lwaGVy"));
            Assert.True(rsa.hasError);
        }
        finally
        {
            var csp = new CspParameters { KeyContainerName = name, KeyNumber = (int)KeyNumber.Exchange };
            // Opening the container with PersistKeyInCsp false and then calling Clear deletes it,
            // so the next run starts without the key.
            using (var rp = new RSACryptoServiceProvider(csp) { PersistKeyInCsp = false }) { rp.Clear(); }
            Directory.Delete(folder, true);
        }
    }
}
