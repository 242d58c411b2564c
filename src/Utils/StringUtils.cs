/*
 * Formats the low x bits of a number as 0/1 digits, most significant first, with a dash between
 * groups of four counted from the right; for example, (5, 8) gives 0000-0101.
 */
using System.Linq;
using System.Text;

namespace CsBrynhildrLib.Utils
{
	public static class StringUtils
	{
		public static string GetBitString(int n, int x)
		{
			return StringUtils.GetBitString(n & 0xffffffffL, x);
		}
		
		public static string GetBitString(long n, int x)
        {
			var b = new StringBuilder();
			for (int i = 0; i < x; ++i) {
				int j = x - i - 1;
				int b2 = (int)((n >> j) & 1);
				b.Append(b2);
				if ((j % 4 == 0) && (j != 0))
					b.Append("-");
			}
			return b.ToString();
		}
	}
}
