using System.Windows;

namespace AlneTo.Desktop;

public partial class App : Application
{
}
