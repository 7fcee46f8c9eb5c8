using System.Collections.Generic;
using System.Linq;

namespace InovarDal.Utils
{
    public static partial class UtilService
    {
        /// <summary>The list cut into consecutive parts of at most <paramref name="size"/> items.</summary>
        public static IEnumerable<List<T>> GetSplittedList<T>(List<T> list, int size)
        {
            // For example, 5 items with size 2 give [0,1], [2,3], [4], and an empty list yields
            // nothing. The parts are produced lazily, as the caller iterates.
            for (int i = 0; i < list.Count; i += size)
                yield return list.Skip(i).Take(size).ToList();
        }
    }
}
