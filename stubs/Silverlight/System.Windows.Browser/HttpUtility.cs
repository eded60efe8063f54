// Stand-in for Silverlight's System.Windows.Browser.HttpUtility: hands on to System.Net.WebUtility.
using System;
using System.Net;

namespace System.Windows.Browser
{
    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string UrlDecode(string s)
        {
            return WebUtility.UrlDecode(s);
        }
    }
}
