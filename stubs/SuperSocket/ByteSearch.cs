// Stand-in for SuperSocket 1.6 (SuperSocket.Common): the byte search that the receive filter uses.
namespace SuperSocket.Common
{
    public static class ByteSearch
    {
        // The first index at or after start where mark stands in data, or -1.
        public static int IndexOf(byte[] data, byte[] mark, int start)
        {
            for (int i = start; i <= data.Length - mark.Length; i++)
            {
                int j = 0;
                while (j < mark.Length && data[i + j] == mark[j])
                    j++;
                if (j == mark.Length)
                    return i;
            }
            return -1;
        }
    }
}
