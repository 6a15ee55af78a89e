// Stand-in for DialogHost of the MaterialDesignThemes package, which NuGet does not serve here:
// a content control that shows DialogContent over its content while IsOpen is true.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost));

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public DialogHost()
        {
            // The content, and over it a shaded layer with the dialog in the middle
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            var dialogo = new FrameworkElementFactory(typeof(ContentPresenter));
            dialogo.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });
            var caixa = new FrameworkElementFactory(typeof(Border));
            caixa.SetValue(Border.BackgroundProperty, Brushes.White);
            caixa.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            caixa.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            caixa.AppendChild(dialogo);
            var camada = new FrameworkElementFactory(typeof(Grid));
            camada.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            camada.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            camada.AppendChild(caixa);
            var raiz = new FrameworkElementFactory(typeof(Grid));
            raiz.AppendChild(conteudo);
            raiz.AppendChild(camada);
            // Here the whole behavior is this fixed template shown while IsOpen is true, whereas
            // the library's DialogHost also offers OpenDialogCommand and CloseDialogCommand and
            // raises opened and closing events.
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = raiz };
        }
    }
}
