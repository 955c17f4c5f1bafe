/*
 * Picks the item with the greatest non-null key from a sequence and passes every other item to an
 * optional callback; an empty sequence returns default.
 */
using System.Diagnostics.CodeAnalysis;

namespace SYSARO.Aux;

public static class EnumerableExtensions
{
    public static TItem? LexicographicallyLastOrDefault<TItem, TIndex>(this IEnumerable<TItem> items, Func<TItem, TIndex?> indexingFunc, IComparer<TIndex> indexComparer, Action<TItem, TIndex>? otherItemAction, bool favourPrevious, [NotNullWhen(true)] out TIndex? lastIndex)
    {
        var found = false;
        var lastItem = default(TItem);
        lastIndex = default;
        foreach (var item in items)
        {
            var index = indexingFunc(item);
            // Null-key items go straight to the callback with a null index. A new item wins when
            // its key is greater (favourPrevious true) or greater or equal (false): with keys 2,
            // 5, 5 the first 5 wins when favouring previous, the second otherwise. The displaced
            // winner goes to otherItemAction, and its exceptions are swallowed.
            if (index is not null && (!found || (favourPrevious ? 0 : -1) < indexComparer.Compare(index, lastIndex)))
            {       
                if (found && otherItemAction is not null)
                {
                    try { otherItemAction(lastItem!, lastIndex!); } catch {}
                }

                lastIndex = index;
                lastItem = item;
                found = true;
            }
            else
            {
                try { if (otherItemAction is not null) otherItemAction(item, index!); } catch {}
            }
        }

        return lastItem;
    }
}
