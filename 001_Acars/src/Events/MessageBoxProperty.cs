/*
 * Holds a message box title and text, copied by value.
 */
namespace Acars.Events;

public struct MessageBoxProperty
{
    public string Title;
    public string Message;
}
