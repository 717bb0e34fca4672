/*
 * Checks RSA signatures with SHA-512. VerifyFile loads the public key from an embedded XML
 * resource and checks a base64 signature over the SHA-512 digest of a file. VerifyData checks
 * base64 data against a base64 signature with a key supplied by the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace WebInstaller.Helpers.RSA
{
	public static class RsaHelper
	{
		public static bool VerifyData(string originalMessage, string signedMessage, RSAParameters publicKey)
        {
            bool success = false;
            // Both inputs are decoded outside the try block, so invalid base64 throws
            // FormatException instead of returning false. Only CryptographicException is caught,
            // and it is written to the console.
            using (var rsa = new RSACryptoServiceProvider())
			{
                var bytesToVerify = Convert.FromBase64String(originalMessage);
                var signedBytes = Convert.FromBase64String(signedMessage);

                try
                {
	                rsa.ImportParameters(publicKey);
	                success = rsa.VerifyData(bytesToVerify, CryptoConfig.MapNameToOID("SHA512"), signedBytes);
                }
                catch (CryptographicException e)
                {
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    rsa.PersistKeyInCsp = false;
                }
            }

            return success;
        }

		public static bool VerifyFile(string fileToVerify, string signature)
		{
            try
            {
                var rsa = new RSACryptoServiceProvider();
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name is built from the assembly name, for example
                // "WebInstaller.Resources.public.key". Without that resource the result is false.
                using (var stream = assembly.GetManifestResourceStream($@"{assembly.GetName().Name}.Resources.public.key"))
                {
                    if (stream != null)
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string publicKeyString = reader.ReadToEnd();
                            rsa.FromXmlString(publicKeyString);
                        }
                    else
                        return false;
                }

                byte[] hashValue;
                using (var sha = SHA512.Create())
                using (var fileStream = File.OpenRead(fileToVerify))
                    hashValue = sha.ComputeHash(fileStream);

                // VerifyData hashes its input again with SHA-512. The signature must therefore be
                // made over the 64-byte file digest treated as data, not over the file itself.
                byte[] signedData = Convert.FromBase64String(signature);

                return rsa.VerifyData(hashValue, CryptoConfig.MapNameToOID("SHA512"), signedData);
            }
            catch (Exception)
            {
				// Any failure, such as a missing file, bad base64 or a malformed key, gives false.
				return false;
            }
		}
	}
}
