namespace Calnodex
{
    /// <summary>
    /// A change offered to a subscriber: sender, field name and new value. For ObjTrack.Changing,
    /// true vetoes the write.
    /// </summary>
    public delegate bool ChangeHandle(object sender, string name, object value);
}
