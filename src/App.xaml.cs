using System.Windows;

namespace ReactFast
{
    public partial class App : Application
    {
    }
}
