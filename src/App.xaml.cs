using System.Windows;

namespace DALTAVIO;

public partial class App : Application
{
}
