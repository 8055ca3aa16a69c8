using System;
using System.Runtime.Serialization;

namespace TreehouseModel
{
	/// <summary>
	/// The format version of a saved tree. It is the first object in an .asmtree file. Reading it
	/// makes it the Singleton, through which the DocumentNode and Configuration deserialization
	/// constructors learn which layout the file has.
	/// </summary>
	[Serializable]
	public class SerializationHelper : ISerializable
	{
		/// <summary>
		/// The format versions. Readers compare the numbers, so the values are fixed.
		/// </summary>
		public enum VersionEnum
		{
			_v0 = 0,
			_v1 = 1,
			_v2 = 2,
			_v3 = 3,
			_v4 = 4,
			_v5 = 5,
			_v6 = 6
		}

		/// <summary>
		/// The version that is written.
		/// </summary>
		private const VersionEnum CurrentVersion = VersionEnum._v6;

		private static SerializationHelper singleton = new SerializationHelper();

		/// <summary>
		/// The helper of the file being read, or one of the current version when none is being read.
		/// </summary>
		public static SerializationHelper Singleton
		{
			get { return singleton; }
		}

		/// <summary>
		/// The format version.
		/// </summary>
		public VersionEnum Version { get; private set; }

		/// <summary>
		/// SerializationHelper constructor, at the current version.
		/// </summary>
		public SerializationHelper()
		{
			Version = CurrentVersion;
		}

		/// <summary>
		/// Deserialization constructor. The helper read becomes the Singleton.
		/// </summary>
		protected SerializationHelper(SerializationInfo info, StreamingContext context)
		{
			Version = (VersionEnum) info.GetInt32("Version");
			singleton = this;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Version", (int) Version);
		}

		/// <summary>
		/// Make the Singleton one of the current version again, once a file has been read or written.
		/// </summary>
		public static void ResetSingleton()
		{
			singleton = new SerializationHelper();
		}
	}
}
