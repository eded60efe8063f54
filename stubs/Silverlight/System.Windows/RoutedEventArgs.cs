// Stand-in for Silverlight's System.Windows.RoutedEventArgs and RoutedEventHandler (no routing:
// an event is raised on the element itself).
using System;

namespace System.Windows
{
    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}
