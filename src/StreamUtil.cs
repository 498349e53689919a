using System.IO;

namespace AssemblyLoading
{
	internal static class StreamUtil
	{
		/// <summary>
		/// Copies from the stream's current position to its end. The stream passed in is not
		/// disposed here.
		/// </summary>
		internal static byte[] ReadAllBytes(Stream stream)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
		}
	}
}
