/*
 * Declares a parameterless delegate with no return value, for plain callbacks.
 */
namespace OutlookAddIn1
{
    public delegate void Notify();
}
