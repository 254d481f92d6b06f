/// <summary>
/// Holds a count plus a DatabaseInfo array marshalled inline as 1000 elements; the constructor
/// allocates num entries with count zero.
/// </summary>
public struct DatabaseInfoArray
{
    public int DBCount;     // DB 数
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=1000)]
    public DatabaseInfo[] DBInfo_Array;
    public DatabaseInfoArray(int num)
    {
        DBCount = 0;
        DBInfo_Array = new DatabaseInfo[num];
    }
}
