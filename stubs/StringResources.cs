// Stand-in for the program's hidden string table, which is not part of this library. It decodes
// nothing: it gives back the number it is asked for, as text, so that an error-data key is never
// null and the caught exception goes on to the caller unchanged.
namespace AssemblyLoading
{
    internal static class StringResources
    {
        internal static string ReadString(int index)
        {
            return index.ToString();
        }
    }
}
