// Stand-in for SegmentedControl.FormsPlugin's ValueChangedEventArgs: the newly selected segment.
using System;

namespace SegmentedControl.FormsPlugin.Abstractions
{
    public class ValueChangedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }
}
