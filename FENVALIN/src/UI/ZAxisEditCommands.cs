/*
 * Declares the routed commands that expand and collapse grouped rows in the height editor.
 */
using System.Windows.Input;

namespace FENVALIN.UI
{
	public static class ZAxisEditCommands
	{
		public static readonly RoutedCommand ExpandRowCommand = new RoutedCommand("ExpandRow", typeof(ZAxisEditCommands));
		public static readonly RoutedCommand CollapseRowCommand = new RoutedCommand("CollapseRow", typeof(ZAxisEditCommands));
	}
}
