using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CALDAZA.VCF35.FileIO
{
	/// <summary>
	/// Encrypts and decrypts a settings file in place. The encrypted form is a header, a random IV
	/// and the AES-256-CBC (PKCS7) cipher text of the whole plain file.
	/// </summary>
	public static class SecureFile
	{
		private static readonly byte[] _Header = Encoding.ASCII.GetBytes("VCF35SF1");
		private static readonly byte[] _Key = SHA256Hash("CALDAZA.VCF35.FileIO.SecureFile");

		private static byte[] SHA256Hash(string s)
		{
			using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
		}

		private static bool IsEncrypted(byte[] data)
		{
			if (data.Length < _Header.Length + 32) return false;
			for (int i = 0; i < _Header.Length; i++)
			{
				if (data[i] != _Header[i]) return false;
			}
			return true;
		}

		/// <summary>
		/// Encrypts the file in place; false when it is missing or already encrypted.
		/// </summary>
		public static bool Encrypt(string path)
		{
			if (!File.Exists(path)) return false;
			byte[] plain = File.ReadAllBytes(path);
			if (IsEncrypted(plain)) return false;
			using (Aes aes = Aes.Create())
			using (MemoryStream ms = new MemoryStream())
			{
				aes.Key = _Key;
				aes.GenerateIV();
				ms.Write(_Header, 0, _Header.Length);
				ms.Write(aes.IV, 0, aes.IV.Length);
				using (ICryptoTransform enc = aes.CreateEncryptor())
				{
					byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
					ms.Write(cipher, 0, cipher.Length);
				}
				File.WriteAllBytes(path, ms.ToArray());
			}
			return true;
		}

		/// <summary>
		/// Decrypts the file in place; false when it is missing or not in the encrypted form.
		/// </summary>
		public static bool Decrypt(string path)
		{
			if (!File.Exists(path)) return false;
			byte[] data = File.ReadAllBytes(path);
			if (!IsEncrypted(data)) return false;
			byte[] plain;
			using (Aes aes = Aes.Create())
			{
				aes.Key = _Key;
				byte[] iv = new byte[16];
				Array.Copy(data, _Header.Length, iv, 0, iv.Length);
				aes.IV = iv;
				int nStart = _Header.Length + iv.Length;
				try
				{
					using (ICryptoTransform dec = aes.CreateDecryptor())
						plain = dec.TransformFinalBlock(data, nStart, data.Length - nStart);
				}
				catch (CryptographicException)
				{
					return false;
				}
			}
			File.WriteAllBytes(path, plain);
			return true;
		}
	}
}
