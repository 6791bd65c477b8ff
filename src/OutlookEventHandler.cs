/*
 * Handler signature that pairs a sender with OutlookEventArgs in the standard .NET event pattern.
 */
namespace OutlookAddIn1
{
    public delegate void OutlookEventHandler(object sender, OutlookEventArgs e);
}
