using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
using TextBlock = System.Windows.Controls.TextBlock;
using Path = System.Windows.Shapes.Path;
using SWPoint = System.Windows.Point;

namespace Prirovia.Desktop.App.Ui;

public partial class Theme : ResourceDictionary
{
	// ResourceDictionary is not thread-safe — one shared instance per thread.
	[ThreadStatic] static Theme? shared;
	/// <summary>
	/// Created lazily on first use, so each UI thread builds and keeps its own dictionary, and
	/// brushes from one thread's instance are not used on another.
	/// </summary>
	public static Theme Shared => shared ??= new();
	public Theme() => InitializeComponent();
	/// <summary>
	/// Theme.xaml compiles as a plain resource page; its palette, fonts and styles are merged in here.
	/// </summary>
	void InitializeComponent() => MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(
		new Uri("/Prirovia Remote;component/src/ui/theme.xaml", UriKind.Relative)));
}
