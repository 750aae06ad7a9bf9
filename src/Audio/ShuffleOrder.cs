/*
 * Picks ids at random without repeats until every other id has played, keeping a stack of earlier
 * picks so going back retraces them.
 */
namespace raldaZa.Audio;

internal sealed class ShuffleOrder {
    private readonly Random random = new();
    private readonly List<string> all = [];
    private readonly List<string> remaining = [];
    private readonly Stack<string> history = new();
    internal void Reset(IEnumerable<string>ids,string current){ all.Clear(); all.AddRange(ids); history.Clear(); Refill(current); }
    private void Refill(string current){ remaining.Clear(); remaining.AddRange(all.Where(id=>id!=current)); }
    internal string? Next(string current,bool repeatAll){
        if(remaining.Count==0 && repeatAll) Refill(current);
        // With repeat on, the pool is still empty only if the current id is the sole one, and it
        // replays.
        if(remaining.Count==0) return repeatAll && all.Count==1?current:null;
        var i=random.Next(remaining.Count); var next=remaining[i]; remaining.RemoveAt(i); if(history.Count>=1024) history.Clear(); history.Push(current); return next;
    }
    internal string? Previous(string current){
        if(history.Count==0) return current;
        // The id being left returns to the pool so it can be picked again.
        if(!remaining.Contains(current)) remaining.Add(current);
        return history.Pop();
    }
}
