using System.Windows;

namespace SmartVpn;

public partial class App : Application
{
}
