using System.Windows;

namespace ECWin
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>

	public partial class App : Application
	{
	}
}
