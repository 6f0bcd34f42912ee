// Stand-in for XLabs (XLabs.Core), which no registry here serves: the event data of its controls.
namespace XLabs
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
