// Stand-in for Silverlight's System.Windows.Interop.SilverlightHost: where the page came from.
using System;

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        internal SilverlightHost(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; private set; }
    }
}
