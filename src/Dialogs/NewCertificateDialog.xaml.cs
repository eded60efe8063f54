namespace NationalInstruments.Web.WebServerConfig.Dialogs
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Asks for the fields of a new self-signed certificate or signing request. The view model it is
    /// given is both its Context and its DataContext, so the boxes edit what the POST sends.
    /// </summary>
    public partial class NewCertificateDialog : ChildWindow
    {
        public NewCertificateDialog(object context)
        {
            InitializeComponent();
            Context = context;
            DataContext = context;
        }

        /// <summary>
        /// The certificate or signing request view model being edited.
        /// </summary>
        public object Context { get; private set; }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
