/*
 * Modal window that collects a proxy address, port, user name and password. Each property reads
 * and writes one input control directly, so values can be set before ShowDialog and read after it.
 * OK, or Return in the password box, closes with DialogResult true; Cancel closes with false,
 * which GetProxySettings treats as cancelling.
 */
using System.Windows;
using System.Windows.Input;

namespace EVTARA.FIT.FiberChek.Installer {
   /// <summary>
   /// Interaction logic for ProxySettingsDialog.xaml
   /// </summary>
   public partial class ProxySettingsDialog : Window {
      public ProxySettingsDialog() {
         InitializeComponent();
      }

      public string Address {
         get {
            return _addressTxtBx.Text;
         }
         set {
            _addressTxtBx.Text = value;
         }
      }

      public string Port {
         get {
            return _portTxtBx.Text;
         }
         set {
            _portTxtBx.Text = value;
         }
      }

      public string Username {
         get {
            return _usernameTxtBx.Text;
         }
         set {
            _usernameTxtBx.Text = value;
         }
      }

      /// <summary>
      /// Backed by a PasswordBox, so it goes through the Password property rather than Text.
      /// </summary>
      public string Password {
         get {
            return _passwordTxtBx.Password;
         }
         set {
            _passwordTxtBx.Password = value;
         }
      }

      void okayBtn_Click(object sender, RoutedEventArgs e) {
         DialogResult = true;
         Close();
      }

      void cancelBtn_Click(object sender, RoutedEventArgs e) {
         DialogResult = false;
         Close();
      }

      /// <summary>
      /// Return in the password box accepts the dialog just as OK does.
      /// </summary>
      void _passwordTxtBx_KeyDown(object sender, KeyEventArgs e) {
         if (e.Key == Key.Return) {
            DialogResult = true;
            Close();
         }
      }
   }
}
