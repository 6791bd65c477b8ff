/*
 * Declares a delegate type that takes a string and a flag and returns an integer.
 */
namespace OutlookAddIn1
{
    public delegate int NonMembers(string nonMembers, bool encryptedMembersPresent);
}
