/*
 * Stores one text payload in a single-row SQLite table through direct native calls. The
 * constructor opens the file, sets a 3-second busy timeout, keeps temporary storage in memory and
 * creates the table, calling Dispose before rethrowing on any failure. Read, Save and Clear each
 * prepare a statement, step it and finalize it in a finally block, turning unexpected result codes
 * into IOException.
 */
using System.Runtime.InteropServices;

namespace raldaZa.Audio;

internal sealed partial class QueueStateDatabase:IDisposable
{
    private nint db;
    [DllImport("sqlite3",EntryPoint="sqlite3_open16",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_open16(string path,out nint db);
    [DllImport("sqlite3",EntryPoint="sqlite3_close",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_close(nint db);
    [DllImport("sqlite3",EntryPoint="sqlite3_busy_timeout",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(nint db,int milliseconds);
    [DllImport("sqlite3",EntryPoint="sqlite3_prepare16_v2",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_prepare16_v2(nint db,string sql,int length,out nint statement,out nint tail);
    [DllImport("sqlite3",EntryPoint="sqlite3_bind_text16",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_bind_text16(nint statement,int index,string value,int length,nint destructor);
    [DllImport("sqlite3",EntryPoint="sqlite3_step",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_step(nint statement);
    [DllImport("sqlite3",EntryPoint="sqlite3_finalize",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_finalize(nint statement);
    [DllImport("sqlite3",EntryPoint="sqlite3_column_text16",CallingConvention=CallingConvention.Cdecl)] private static extern nint sqlite3_column_text16(nint statement,int column);
    internal QueueStateDatabase(string path)
    {
        // SQLite can return a handle even when opening fails, so Dispose runs before the throw.
        if(sqlite3_open16(path,out db)!=0){ Dispose(); throw new IOException("Không mở được dữ liệu danh sách đang phát."); }
        // CHECK(id=1) limits the table to at most one row.
        try{ Check(sqlite3_busy_timeout(db,3000)); Execute("PRAGMA temp_store=MEMORY"); Execute("CREATE TABLE IF NOT EXISTS now_playing (id INTEGER PRIMARY KEY CHECK(id=1), payload TEXT NOT NULL)"); }
        catch{ Dispose(); throw; }
    }
    internal string? Read()
    {
        var statement=Prepare("SELECT payload FROM now_playing WHERE id=1");
        try{
            var result=sqlite3_step(statement);
            // 101 means done and 100 means a row: no row means nothing has been saved, so null is
            // returned.
            if(result==101) return null;
            if(result!=100) throw new IOException("Không đọc được danh sách đang phát.");
            // The text is copied into a managed string before finalize frees the statement's
            // memory.
            return Marshal.PtrToStringUni(sqlite3_column_text16(statement,0));
        }finally{ sqlite3_finalize(statement); }
    }
    internal void Save(string payload)
    {
        // Replacing row 1 means each save overwrites the previous payload.
        var statement=Prepare("INSERT OR REPLACE INTO now_playing(id,payload) VALUES(1,?)");
        // Length -1 reads up to the terminator, and destructor -1 makes SQLite copy the text at
        // once.
        try{ Check(sqlite3_bind_text16(statement,1,payload,-1,new nint(-1))); if(sqlite3_step(statement)!=101) throw new IOException("Không lưu được danh sách đang phát."); }
        finally{ sqlite3_finalize(statement); }
    }
    internal void Clear()=>Execute("DELETE FROM now_playing WHERE id=1");
    private void Execute(string sql)
    {
        var statement=Prepare(sql);
        try{ if(sqlite3_step(statement)!=101) throw new IOException("Không cập nhật được dữ liệu danh sách đang phát."); }
        finally{ sqlite3_finalize(statement); }
    }
    /// <summary>
    /// Any nonzero code counts as failure and is included in the message.
    /// </summary>
    private static void Check(int result){ if(result!=0) throw new IOException("Không cập nhật được dữ liệu danh sách đang phát ("+result+")."); }
}
