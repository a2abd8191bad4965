using System.Windows;

namespace VirtualCamera
{
    public partial class App : Application
    {
    }
}
