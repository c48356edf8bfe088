using System.Windows;

namespace lorveTra;

public partial class App : Application;
