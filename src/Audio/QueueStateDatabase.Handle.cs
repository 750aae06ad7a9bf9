namespace raldaZa.Audio;

internal sealed partial class QueueStateDatabase
{
    private nint Prepare(string sql)
    {
        // Length -1 reads the SQL up to its terminator; the unused tail is ignored.
        Check(sqlite3_prepare16_v2(db,sql,-1,out var statement,out _));
        return statement;
    }
    public void Dispose()
    {
        // Closes the handle once; later calls find it already zero.
        if(db==0) return;
        sqlite3_close(db); db=0;
    }
}
