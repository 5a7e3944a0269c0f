using System.Windows;

namespace valmeNix;

public partial class App : Application
{
}
