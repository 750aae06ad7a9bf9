/*
 * Moves or removes list items in place and returns the adjusted current index, so the caller's
 * pointer keeps following the same item.
 */
namespace raldaZa.Audio;

internal static class QueueEdits {
    internal static int Move<T>(IList<T>items,int current,int from,int to){
        if(from<0||from>=items.Count||to<0||to>=items.Count) throw new ArgumentOutOfRangeException();
        var item=items[from]; items.RemoveAt(from); items.Insert(to,item);
        // Example: with current 2, moving 0 to 3 shifts it left and returns 1.
        if(current==from) return to; if(from<current&&to>=current) return current-1; if(from>current&&to<=current) return current+1; return current;
    }
    internal static int Remove<T>(IList<T>items,int current,int removed){ items.RemoveAt(removed); if(items.Count==0) return -1; if(removed<current) return current-1; return Math.Min(current,items.Count-1); }
}
