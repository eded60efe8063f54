// Stand-in for NationalInstruments.WIF.Utils.WaitDialog: a "please wait" child window.
using System;
using System.Windows.Controls;

namespace NationalInstruments.WIF.Utils
{
    public class WaitDialog : ChildWindow
    {
    }
}
