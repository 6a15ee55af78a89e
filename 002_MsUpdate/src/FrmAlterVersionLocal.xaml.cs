/*
 * Dialog that reads an integer version typed by the user and stores it in the main window's
 * versaoAtual.
 */
using System.Windows;

namespace MsUpdate
{
    /// <summary>
    /// Lógica interna para FrmAlterVersionLocal.xaml
    /// </summary>
    public partial class FrmAlterVersionLocal : Window
    {
        // A versão local fica em MsModules/data.db, lida e salva pela MainWindow
        MainWindow principal;

        public FrmAlterVersionLocal()
        {
            InitializeComponent();
            // The cast throws unless the application's main window is a MainWindow.
            principal = (MainWindow)Application.Current.MainWindow;
            lblVersaoAtual.Text = $"{Properties.Resources.VersaoAtual}: {principal.versaoAtual}";
            txtVersao.Focus();
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Input such as "2.1" or a blank box fails the parse, shows a warning and leaves the
            // dialog open.
            if (!int.TryParse(txtVersao.Text, out int versao))
            {
                MessageBox.Show("Informe um número de versão válido.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            principal.versaoAtual = versao;
            Close();
        }
    }
}
