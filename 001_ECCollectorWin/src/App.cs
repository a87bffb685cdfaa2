using System.Windows;

namespace ECCollectorWin
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>

	public partial class App : Application
	{
    }
}
