using System.Windows;

namespace WPFTranslatorWindow
{
    public partial class App : Application
    {
    }
}
