namespace Calnodex
{
    public delegate bool OnSetValue(Obj sender, string name, object value);
}
