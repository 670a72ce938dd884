/*
 * Encrypts and decrypts files or streams with a password into one layout: a random salt, then
 * AES-256-CBC ciphertext, then a 64-byte HMAC-SHA512 tag over the salt and ciphertext. Each
 * operation runs Rfc2898DeriveBytes (PBKDF2) over the password and salt and draws the AES key, the
 * IV and the HMAC key from it in that fixed order, so encryptor and decryptor must request the
 * same sizes in the same sequence. Decryption makes two passes over the input. The first
 * recomputes the tag over everything except the trailing 64 bytes, and only if it matches does the
 * second pass decrypt the bytes after the salt. All copies run in 32 KB chunks, report to an
 * optional progress callback and check a cancellation token before each write.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace NVXTool
{
	internal static class AesEncryption
	{
		/// <summary>
		/// Used as the internal buffer size of every FileStream opened here, so a file decrypt or
		/// encrypt holds two such 256 MB buffers at once while copying.
		/// </summary>
		public static int FileBufferSize = 256 * 1024 * 1024; // 256 megabytes

		/// <summary>
		/// PBKDF2 iteration count used by the short overloads; data written with one count decrypts
		/// only with the same count.
		/// </summary>
		public const int iterations = 1042;

		/// <summary>
		/// Salt length in bytes for the short overloads; decryption reads exactly this many bytes
		/// from the start, so it must match the length used when encrypting.
		/// </summary>
		public const int saltSize = 16;

		// warning: includes built-in verify step
		public static void DecryptFileChunks(string sourceFilename, string destinationFilename,
			string password, int salt, int iterations,
			Action<AesEncryptTask, long, long> ProgressCallback,
			CancellationToken CancelToken)
		{
			// display verifying bar when starting verification
			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Verifying, 0, 1);

			// read salt from encrypted file
			var Salt = new byte[salt];
			var SentHash = new byte[64];
			using (var fs = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// read the salt from the beginning of the file
				fs.Seek(0, SeekOrigin.Begin);
				fs.Read(Salt, 0, salt);

				// read hash value from the encrypted file
				fs.Seek(-64, SeekOrigin.End);
				// The last 64 bytes are the HMAC-SHA512 tag appended by encryption.
				fs.Read(SentHash, 0, 64);
			}

			var rijndaelManaged = new AesCryptoServiceProvider()
			{
				BlockSize = 128,
				KeySize = 256,
			};

			// The GetBytes calls continue one derived sequence: 32 bytes of key, then 16 bytes of
			// IV, then 64 bytes of HMAC key, matching the encrypt methods.
			var derive = new Rfc2898DeriveBytes(password, Salt, iterations);
			rijndaelManaged.Key = derive.GetBytes(rijndaelManaged.KeySize / 8);
			rijndaelManaged.IV = derive.GetBytes(rijndaelManaged.BlockSize / 8);
			rijndaelManaged.Mode = CipherMode.CBC;

			var alg = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
			var HMACAlg = new HMACSHA512(derive.GetBytes(64));

			// verify the file's raw contents before we decrypt it, using the HMAC
			using (var cryptoStream = new CryptoStream(Stream.Null, HMACAlg, CryptoStreamMode.Write))
				using (var fsSource = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize))
			{
				var buffer = new byte[0x8000];
				int count;
				// Reads stop before the trailing tag. For a 128-byte file (16 salt, 48 ciphertext,
				// 64 tag), the first read asks for min(32768, 64) = 64 bytes, after which
				// chunkSize becomes 0 and Read returns 0, ending the loop.
				var chunkSize = Math.Min(buffer.Length, fsSource.Length - 64 - fsSource.Position);

				while ((count = fsSource.Read(buffer, 0, (int)chunkSize)) > 0)
				{
					if (CancelToken.IsCancellationRequested)
					{
						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Canceled, fsSource.Position, fsSource.Length - 64);

						// Throws OperationCanceledException after reporting the position reached;
						// nothing is decrypted yet at this stage.
						CancelToken.ThrowIfCancellationRequested();
					}

					cryptoStream.Write(buffer, 0, count);
					chunkSize = Math.Min(buffer.Length, fsSource.Length - 64 - fsSource.Position);

					if (ProgressCallback != null)
						ProgressCallback(AesEncryptTask.Verifying, fsSource.Position, fsSource.Length - 64);
				}
			}

			// verify the computed file HMAC hash
			if (!SentHash.SequenceEqual(HMACAlg.Hash))
			{
				if (ProgressCallback != null)
					ProgressCallback(AesEncryptTask.Failed, 0, 1);

				// On a mismatch, such as a wrong password or altered data, the method returns
				// without creating the destination file.
				return;
			}

			using (var fsDest = new FileStream(destinationFilename, FileMode.Create, FileAccess.Write, FileShare.None, FileBufferSize))
				using (var cs = new CryptoStream(fsDest, alg, CryptoStreamMode.Write))
					using (var fsSource = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize))
			{
				// move the input file's position past the salt
				fsSource.Seek(salt, SeekOrigin.Begin);

				// move from input to output using the crypto stream
				var buffer = new byte[0x8000];
				int count;
				var chunkSize = Math.Min(buffer.Length, fsSource.Length - 64 - fsSource.Position);

				// no need to use HMAC, the previous verification was enough
				while ((count = fsSource.Read(buffer, 0, (int)chunkSize)) > 0)
				{
					if (CancelToken.IsCancellationRequested)
					{
						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Canceled, fsSource.Position, fsSource.Length - 64);

						// A cancel here leaves a partly written destination file in place.
						CancelToken.ThrowIfCancellationRequested();
					}

					// Disposing cs at the end of the block flushes the final block and strips the
					// padding, so the last plaintext bytes appear only then.
					cs.Write(buffer, 0, count);
					chunkSize = Math.Min(buffer.Length, fsSource.Length - 64 - fsSource.Position);

					if (ProgressCallback != null)
						ProgressCallback(AesEncryptTask.Decrypting, fsSource.Position, fsSource.Length - 64);
				}
			}

			// update progress callback to decrypt step is complete
			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Complete, 0, 1);
		}

		public static void EncryptFileChunks(string sourceFilename, string destinationFilename,
			string password, int salt, int iterations,
			Action<AesEncryptTask, long, long> ProgressCallback,
			CancellationToken CancelToken)
		{
			var rijndaelManaged = new AesCryptoServiceProvider()
			{
				BlockSize = 128,
				KeySize = 256,
			};

			// This constructor generates a random salt of the given length, which is read back
			// through derive.Salt below.
			var derive = new Rfc2898DeriveBytes(password, salt, iterations);
			rijndaelManaged.Key = derive.GetBytes(rijndaelManaged.KeySize / 8);
			rijndaelManaged.IV = derive.GetBytes(rijndaelManaged.BlockSize / 8);
			rijndaelManaged.Mode = CipherMode.CBC;

			var alg = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
			var HMACAlg = new HMACSHA512(derive.GetBytes(64));

			bool SaltIncluded = false;

			using (var fsDest = new FileStream(destinationFilename, FileMode.Create, FileAccess.Write, FileShare.None, FileBufferSize))
				using (var fsHmacCrypto = new CryptoStream(fsDest, HMACAlg, CryptoStreamMode.Write))
			{
				// The salt goes through the HMAC stream, so the tag authenticates it together with
				// the ciphertext.
				fsHmacCrypto.Write(derive.Salt, 0, derive.Salt.Length);
				SaltIncluded = true;

				using (var csAesCrypto = new CryptoStream(fsHmacCrypto, alg, CryptoStreamMode.Write))
					using (var fsSource = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize))
				{
					var buffer = new byte[0x8000];
					int count;
					// SaltIncluded is already true here, so every read asks for the full 32 KB
					// buffer.
					var chunkSize = buffer.Length - (SaltIncluded ? 0 : salt);

					while ((count = fsSource.Read(buffer, 0, chunkSize)) > 0)
					{
						if (CancelToken.IsCancellationRequested)
						{
							if (ProgressCallback != null)
								ProgressCallback(AesEncryptTask.Canceled, fsSource.Position, fsSource.Length - 64);

							CancelToken.ThrowIfCancellationRequested();
						}

						// Data flows source → AES encryptor → HMAC stream → file, so the HMAC sees
						// the ciphertext, not the plaintext.
						csAesCrypto.Write(buffer, 0, count);

						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Encrypting, fsSource.Position, fsSource.Length);
					}
				}
			}

			// append the hash value to the end of the file
			using (var fsAppend = new FileStream(destinationFilename, FileMode.Append, FileAccess.Write, FileShare.None))
			{
				fsAppend.Write(HMACAlg.Hash, 0, HMACAlg.Hash.Length);
			}

			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Complete, 0, 1);
		}

		/// <summary>
		/// Uses the default salt size and iteration count, with no progress reporting or
		/// cancellation.
		/// </summary>
		public static bool DecryptChunks(Stream source, ref Stream destination, string password)
		{
			return DecryptChunks(source, ref destination, password, saltSize, iterations, null, CancellationToken.None);
		}

		/// <summary>
		/// Same two-pass scheme as DecryptFileChunks, but on a seekable source stream. Returns
		/// false when the tag does not match, leaving destination unwritten.
		/// </summary>
		public static bool DecryptChunks(Stream source, ref Stream destination,
			string password, int salt, int iterations,
			Action<AesEncryptTask, long, long> ProgressCallback,
			CancellationToken CancelToken)
		{
			// display verifying bar when starting verification
			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Verifying, 0, 1);

			// read salt from encrypted file
			var Salt = new byte[salt];
			var SentHash = new byte[64];

			source.Seek(0, SeekOrigin.Begin);
			source.Read(Salt, 0, salt);

			source.Seek(-64, SeekOrigin.End);
			source.Read(SentHash, 0, 64);

			// The tag covers the salt too, so verification starts again from offset 0.
			source.Seek(0, SeekOrigin.Begin);

			var rijndaelManaged = new AesCryptoServiceProvider()
			{
				BlockSize = 128,
				KeySize = 256,
			};

			var derive = new Rfc2898DeriveBytes(password, Salt, iterations);
			rijndaelManaged.Key = derive.GetBytes(rijndaelManaged.KeySize / 8);
			rijndaelManaged.IV = derive.GetBytes(rijndaelManaged.BlockSize / 8);
			rijndaelManaged.Mode = CipherMode.CBC;

			var alg = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
			var HMACAlg = new HMACSHA512(derive.GetBytes(64));

			// verify the file's raw contents before we decrypt it, using the HMAC
			using (var cryptoStream = new CryptoStream(Stream.Null, HMACAlg, CryptoStreamMode.Write))
			{
				var buffer = new byte[0x8000];
				int count;
				var chunkSize = Math.Min(buffer.Length, source.Length - 64 - source.Position);

				while ((count = source.Read(buffer, 0, (int)chunkSize)) > 0)
				{
					if (CancelToken.IsCancellationRequested)
					{
						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Canceled, source.Position, source.Length - 64);

						CancelToken.ThrowIfCancellationRequested();
					}

					cryptoStream.Write(buffer, 0, count);
					chunkSize = Math.Min(buffer.Length, source.Length - 64 - source.Position);

					if (ProgressCallback != null)
						ProgressCallback(AesEncryptTask.Verifying, source.Position, source.Length - 64);
				}
			}

			// verify the computed file HMAC hash
			if (!SentHash.SequenceEqual(HMACAlg.Hash))
			{
				if (ProgressCallback != null)
					ProgressCallback(AesEncryptTask.Failed, 0, 1);

				return false;
			}

			// leaveOpen keeps destination usable after the decryptor is disposed; its position
			// ends just past the written plaintext.
			using (var cs = new CryptoStream(destination, alg, CryptoStreamMode.Write, leaveOpen: true))
			{
				// move the input file's position past the salt
				source.Seek(salt, SeekOrigin.Begin);

				// move from input to output using the crypto stream
				var buffer = new byte[0x8000];
				int count;
				var chunkSize = Math.Min(buffer.Length, source.Length - 64 - source.Position);

				// no need to use HMAC, the previous verification was enough
				while ((count = source.Read(buffer, 0, (int)chunkSize)) > 0)
				{
					if (CancelToken.IsCancellationRequested)
					{
						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Canceled, source.Position, source.Length - 64);

						CancelToken.ThrowIfCancellationRequested();
					}

					cs.Write(buffer, 0, count);
					chunkSize = Math.Min(buffer.Length, source.Length - 64 - source.Position);

					if (ProgressCallback != null)
						ProgressCallback(AesEncryptTask.Decrypting, source.Position, source.Length - 64);
				}
			}

			// update progress callback to decrypt step is complete
			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Complete, 0, 1);

			// True only after the tag matched and all ciphertext was decrypted without
			// cancellation.
			return true;
		}

		/// <summary>
		/// Stage passed to the progress callback together with the current position and the total
		/// length.
		/// </summary>
		public enum AesEncryptTask
		{
			Verifying,
			Decrypting,
			Encrypting,
			Failed,
			Complete,
			Canceled
		}

		public static void EncryptChunks(Stream source, ref Stream destination, string password)
		{
			EncryptChunks(source, ref destination, password, saltSize, iterations, null, CancellationToken.None);
		}

		/// <summary>
		/// Writes salt, ciphertext and tag to destination starting at its current position, reading
		/// source from its current position to the end.
		/// </summary>
		public static void EncryptChunks(Stream source, ref Stream destination,
			string password, int salt, int iterations,
			Action<AesEncryptTask, long, long> ProgressCallback,
			CancellationToken CancelToken)
		{
			var rijndaelManaged = new AesCryptoServiceProvider()
			{
				BlockSize = 128,
				KeySize = 256,
			};

			var derive = new Rfc2898DeriveBytes(password, salt, iterations);
			rijndaelManaged.Key = derive.GetBytes(rijndaelManaged.KeySize / 8);
			rijndaelManaged.IV = derive.GetBytes(rijndaelManaged.BlockSize / 8);
			rijndaelManaged.Mode = CipherMode.CBC;

			var alg = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
			var HMACAlg = new HMACSHA512(derive.GetBytes(64));

			var SaltIncluded = false;

			// write stream and include salt, then the crypto
			using (var fsHmacCrypto = new CryptoStream(destination, HMACAlg, CryptoStreamMode.Write, leaveOpen: true))
			{
				fsHmacCrypto.Write(derive.Salt, 0, derive.Salt.Length);
				SaltIncluded = true;

				using (var csAesCrypto = new CryptoStream(fsHmacCrypto, alg, CryptoStreamMode.Write))
				{
					var buffer = new byte[0x8000];
					int count;
					var chunkSize = buffer.Length - (SaltIncluded ? 0 : salt);

					while ((count = source.Read(buffer, 0, chunkSize)) > 0)
					{
						if (CancelToken.IsCancellationRequested)
						{
							if (ProgressCallback != null)
								ProgressCallback(AesEncryptTask.Canceled, source.Position, source.Length - 64);

							CancelToken.ThrowIfCancellationRequested();
						}

						csAesCrypto.Write(buffer, 0, count);

						if (ProgressCallback != null)
							ProgressCallback(AesEncryptTask.Encrypting, source.Position, source.Length);
					}
				}
			}

			// append the hash value to the end of the file
			destination.Write(HMACAlg.Hash, 0, HMACAlg.Hash.Length);

			if (ProgressCallback != null)
				ProgressCallback(AesEncryptTask.Complete, 0, 1);
		}
	}
}
