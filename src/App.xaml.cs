namespace PlantUpdate
{
    using System.Windows;

    /// <summary>
    /// The program's start; StartupUri in App.xaml opens ConnectToSQLServerWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
