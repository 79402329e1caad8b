/*
 * Computes a page count and each page's first slot; the last page is pulled back so it ends on the
 * final slot.
 */
namespace StationAssistant
{
    internal static class Pages
    {
        internal static int Count(int slots, int pageSize)
        {
            if (pageSize < 1) pageSize = 1;
            if (slots <= pageSize) return 1;
            return (slots + pageSize - 1) / pageSize;
        }

        internal static int Start(int page, int slots, int pageSize)
        {
            var count = Count(slots, pageSize);
            if (page < 0) page = 0;
            if (page >= count) page = count - 1;
            if (count <= 1) return 0;
            // For example, with 14 slots and a page size of 6, page 2 starts at 8 and overlaps
            // page 1.
            if (page >= count - 1) return slots - pageSize;
            return page * pageSize;
        }
    }
}
