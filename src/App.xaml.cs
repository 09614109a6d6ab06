using System.Windows;

namespace WelneTor;

public partial class App : Application
{
}
