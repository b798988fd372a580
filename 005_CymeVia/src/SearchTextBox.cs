using System.Windows.Controls;

namespace CymeVia
{
    /// <summary>
    /// The launchpad's search box; MainGrid searches its Text when Return is pressed in it.
    /// </summary>
    public class SearchTextBox : TextBox
    {
    }
}
