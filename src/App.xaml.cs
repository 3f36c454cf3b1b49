using System.Windows;

namespace SyncAnyFolder
{
    public partial class App : System.Windows.Application
    {
    }
}
