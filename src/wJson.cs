/*
 * Converts objects to and from JSON with DataContractJsonSerializer, writing dictionaries as plain
 * JSON objects (UseSimpleDictionaryFormat). The string and file forms go through UTF-8 bytes.
 * Failures inside the try blocks come back as null or false rather than exceptions.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace norveRio {
	public class wJson {
		/// <summary>
		/// Returns null for null bytes, and for any bytes that fail to parse or don't fit T.
		/// </summary>
		public static T deserializeJsonFromBytes<T>(byte[] bytes) where T : class {
			if (bytes == null) {
				return null;
			}

			try {
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T),
					new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

				using (MemoryStream memoryStream = new MemoryStream(bytes, false)) {
					return (T)dataContractJsonSerializer.ReadObject(memoryStream);
				}
			} catch (Exception) {
				return null;
			}
		}

		public static T deserializeJsonFromFile<T>(string fileName) where T : class {
			if (fileName == null) {
				return null;
			}

			try {
				// Read as UTF-8, as serializeJsonToFile writes it; a byte order mark still decides.
				return deserializeJsonFromString<T>(File.ReadAllText(fileName, Encoding.UTF8));
			} catch (Exception) {
				return null;
			}
		}

		public static T deserializeJsonFromString<T>(string str, Encoding encoding = null) where T : class {
			// A null encoding means UTF-8. The text is turned back into bytes so that every read
			// goes through the one byte parser.
			return deserializeJsonFromBytes<T>((encoding ?? Encoding.UTF8).GetBytes(str));
		}

		public static bool serializeJsonToFile<T>(T data, string fileName) where T : class {
			if (data == null) {
				return false;
			}

			try {
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T),
					new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

				using (MemoryStream memoryStream = new MemoryStream()) {
					dataContractJsonSerializer.WriteObject(memoryStream, data);
					// The serializer writes UTF-8 bytes, which are decoded and written again as
					// UTF-8 text. Any failure, such as a missing directory, returns false.
					File.WriteAllText(fileName, Encoding.UTF8.GetString(memoryStream.ToArray()), Encoding.UTF8);
				}

				return true;
			} catch (Exception) {
				return false;
			}
		}

		public static string serializeJsonToString<T>(T data) where T : class {
			if (data == null) {
				return null;
			}

			try {
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T),
					new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

				using (MemoryStream memoryStream = new MemoryStream()) {
					dataContractJsonSerializer.WriteObject(memoryStream, data);
					return Encoding.UTF8.GetString(memoryStream.ToArray());
				}
			} catch (Exception) {
				return null;
			}
		}
	}
}
