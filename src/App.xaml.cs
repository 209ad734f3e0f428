using System.Windows;

namespace GamingDnsChanger;

public partial class App : Application
{
}
