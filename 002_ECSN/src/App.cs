using System.Windows;

namespace ECSN
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>

	public partial class App : Application
	{
    }
}
