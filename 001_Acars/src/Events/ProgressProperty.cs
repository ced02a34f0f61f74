/*
 * Carries a progress indicator's title, message and open flag.
 */
namespace Acars.Events;

public struct ProgressProperty
{
    public bool Open;
    public string Title;
    public string Message;
}
