namespace lorveTra;

using System.Windows;

public partial class App : Application
{
    // The main window is built in code (MainWindow.View.cs), so it is started here.
    private void App_Startup(object sender, StartupEventArgs e) => new MainWindow().Show();
}
