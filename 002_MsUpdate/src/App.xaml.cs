using System.Windows;

namespace MsUpdate
{
    /// <summary>
    /// Lógica interna para App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
