using System.Windows;

namespace ControlCenter_to_ClickBIOS
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
    }
}
