using System.Windows;

namespace scalare_updater
{
    public partial class App : Application
    {
    }
}
