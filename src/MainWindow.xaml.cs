using System.Windows;
using AlneTo.Desktop.Services;
using AlneTo.Desktop.ViewModels;

namespace AlneTo.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainWindowViewModel(new SqliteDataService(), new DeviceProfileService(), new ModbusTcpTestService());
    }
}
