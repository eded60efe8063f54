/*
 * Groups the pending POST request, the settings view model it updates and the wait dialog, so they
 * can be passed together as one state object.
 */
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using System.Security.Principal;
using System.IO.IsolatedStorage;
using NationalInstruments.Web.WebServerConfig.Models;
using WIF = NationalInstruments.WIF;


namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class PostConfigCompleteArgs
    {
        public System.Net.WebRequest PostRequest;
        public SharedWebServerSettings ViewModel;
        public WIF.Utils.WaitDialog WaitDlg;
    }    
}
