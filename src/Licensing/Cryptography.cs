using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.SharePoint;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing
{
	internal static class Cryptography
	{
		/// <summary>
		/// Encrypts given content into a BASE64 - encoded string
		/// </summary>
		/// <param name="content">The content to encrypt.</param>
		/// <returns>A BASE64-encoded string of the encrypted input.</returns>
		internal static string Encrypt(string content)
		{
			try
			{
				byte[] key;
				byte[] iv;
				byte[] inputStream = System.Text.Encoding.UTF8.GetBytes(content);
				using (RijndaelManaged rijndael = new RijndaelManaged())
				{
					// A new random key and IV are made on every call. Both are stored in the
					// output, so Decrypt can recover them from the string alone.
					rijndael.GenerateKey();
					rijndael.GenerateIV();
					key = rijndael.Key;
					iv = rijndael.IV;
					rijndael.Key = key;
					rijndael.IV = iv;
					using (ICryptoTransform transform = rijndael.CreateEncryptor(key, iv))
					{
						using (MemoryStream ms = new MemoryStream())
						{
							using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
							{
								cs.Write(inputStream, 0, inputStream.Length);
								cs.FlushFinalBlock();
								byte[] encryptedData = ms.ToArray();
								// The layout is key, then ciphertext, then IV. With the default
								// 32-byte key and 16-byte IV, 20 bytes of UTF-8 pad to 32, giving
								// 80 bytes before Base64.
								byte[] output = new byte[encryptedData.Length + key.Length + iv.Length];
								key.CopyTo(output, 0);
								encryptedData.CopyTo(output, key.Length);
								iv.CopyTo(output, key.Length + encryptedData.Length);
								string returnValue = Convert.ToBase64String(output);
								return returnValue;
							}
						}
					}
				}
			}
			catch
			{
				throw;
			}

		}

		/// <summary>
		/// Decrypts BASE64 - encoded string into the source <see cref="T:System.String" />.
		/// </summary>
		/// <param name="content">A BASE64 - encoded string to decrypt</param>
		/// <returns>A system string which is the result of a decryption.</returns>
		internal static string Decrypt(string content)
		{
			//if the string to decrypt is not valid (emply or null) - just pass it.
			if (String.IsNullOrEmpty(content))
			{
				// Null or empty input returns an empty string instead of throwing.
				return String.Empty;
			}

			// These sizes must match Encrypt's default key and IV lengths. Decoded input shorter
			// than 48 bytes gives a negative array size and throws.
			byte[] key = new byte[32];
			byte[] iv = new byte[16];
			byte[] output = Convert.FromBase64String(content);
			byte[] data = new byte[output.Length - (key.Length + iv.Length)];

			//Extract the key, iv, and encrypted data from the encrypted input.
			key = Utilities.ExtractBytes(output, 0, key.Length);
			iv = Utilities.ExtractBytes(output, output.Length - iv.Length, iv.Length);
			data = Utilities.ExtractBytes(output, key.Length, output.Length - iv.Length - key.Length);
			//Initialize the algorithm, pass the key and iv.
			using (MemoryStream ms = new MemoryStream(data))
			{
				using (RijndaelManaged rijndael = new RijndaelManaged())
				{
					using (ICryptoTransform transform = rijndael.CreateDecryptor(key, iv))
					{
						using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Read))
						{
							// The buffer is as long as the ciphertext, which is at least as long
							// as the plaintext. Unfilled trailing bytes stay zero and are trimmed
							// below, so plaintext that ends in NUL characters loses them.
							byte[] outputBytes = new byte[data.Length];
							//Get back result of decryption. 
							cs.Read(outputBytes, 0, outputBytes.Length);
							string outputResult = System.Text.Encoding.UTF8.GetString(outputBytes);
							string strippedOutput = outputResult.TrimEnd('\0');
							return strippedOutput;
						}
					}
				}
			}
		}

	}
}
