/*
 * Lists the outcomes an exit can report; None is the default zero value.
 */
namespace IocUserOptIn
{
    public enum ExitStatus
    {
        None,
        Error,
        Closed,
        OptedIn,
        Other,
        NoResponse
    }
}
